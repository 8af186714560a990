using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace JaltaFen
{
    /// <summary>
    /// Custom particle system for the spray thrown off the leading side of a sliding ship.
    /// </summary>
    public class SideWakeParticleSystem : ParticleSystem
    {
        public SideWakeParticleSystem(ContentManager content)
            : base(content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "Gfx/FX/SplashTex";

            // Up to 2048 a second per sliding ship for up to a second each.
            settings.MaxParticles = 8192;

            settings.Duration = TimeSpan.FromSeconds(0.8f);

            settings.DurationRandomness = 0.5f;

            settings.MinHorizontalVelocity = -1.0f;
            settings.MaxHorizontalVelocity = 1.0f;

            // The emitter already throws the spray outwards and up; this adds a little scatter.
            settings.MinVerticalVelocity = 0.0f;
            settings.MaxVerticalVelocity = 2.0f;

            // Pulls the spray back down onto the water.
            settings.Gravity = new Vector3(0, 0, -40);

            settings.EndVelocity = 0.5f;

            settings.MinColor = new Color(1.0f, 1.0f, 1.0f, 0.6f);
            settings.MaxColor = Color.White;

            settings.MinRotateSpeed = -2.0f;
            settings.MaxRotateSpeed = 2.0f;

            // Droplets spread into a wider mist as they fall.
            settings.MinStartSize = 1;
            settings.MaxStartSize = 2;
            settings.MinEndSize = 3;
            settings.MaxEndSize = 4;

            // Use additive blending, like the wake.
            settings.BlendState = BlendState.Additive;
        }
    }
}
