/*
 * Sets up a short-lived boost spray by overriding InitializeSettings to fill the ParticleSettings
 * of the base ParticleSystem, which is built from a ContentManager. It uses the same splash
 * texture as the wake effect, but its particles live a quarter as long, 0.3 against 1.2 seconds,
 * spread sideways faster and have twice the particle cap.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
namespace JaltaFen
{
    /// <summary>
    /// Custom particle system for creating a boost spray effect.
    /// </summary>
    public class BoostParticleSystem : ParticleSystem
    {
        public BoostParticleSystem(ContentManager content)
            : base(content)
        {
        }


        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "Gfx/FX/SplashTex";

            settings.MaxParticles = 16384;

            settings.Duration = TimeSpan.FromSeconds(0.3f);

            settings.DurationRandomness = 0.15f;

            // The spread is a base value times ten, so horizontal velocity falls between -0.25 and
            // 0.25. The vertical range below is fixed at zero.
            settings.MinHorizontalVelocity = -0.0250f * 10.0f;
            settings.MaxHorizontalVelocity =  0.0250f * 10.0f;

            settings.MinVerticalVelocity = 0.000f;
            settings.MaxVerticalVelocity = 0.000f;

            // large, fast particles fading out
            settings.EndVelocity = 0.95f;

            settings.MinColor = Color.White;
            settings.MaxColor = Color.White;

            settings.MinRotateSpeed = -1.0f;
            settings.MaxRotateSpeed = 1.0f;

            settings.MinStartSize = 1;
            settings.MaxStartSize = 2;
            settings.MinEndSize = 1.5f;
            settings.MaxEndSize = 2;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }

    }
}
