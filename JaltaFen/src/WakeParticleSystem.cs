/*
 * Sets up a water wake by overriding InitializeSettings to fill the ParticleSettings of the base
 * ParticleSystem, which is built from a ContentManager. Compared with the boost spray, it allows
 * half as many particles (8192), lives four times as long at 1.2 seconds, and moves sideways more
 * slowly.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace JaltaFen
{
    /// <summary>
    /// Custom particle system for creating a water wake effect.
    /// </summary>
    public class WakeParticleSystem : ParticleSystem
    {
        public WakeParticleSystem(ContentManager content)
            : base(content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "Gfx/FX/SplashTex";

            settings.MaxParticles = 8192;

            settings.Duration = TimeSpan.FromSeconds(1.2f);

            settings.DurationRandomness = 0.6f;

            // -0.010 times ten gives a horizontal velocity range of -0.1 to 0.1, and the vertical
            // range below is zero.
            settings.MinHorizontalVelocity = -0.010f * 10.0f;
            settings.MaxHorizontalVelocity = 0.010f * 10.0f;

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
