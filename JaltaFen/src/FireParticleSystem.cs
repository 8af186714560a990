#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// Custom particle system for the flames of a badly damaged ship.
    /// </summary>
    public class FireParticleSystem : ParticleSystem
    {
        public FireParticleSystem(ContentManager content)
            : base(content)
        { }


        /// <summary>
        /// Set up the constants that will control the look of this emitter.
        /// </summary>
        protected override void InitializeSettings(ParticleSettings settings)
        {
            // The smoke puff, tinted and added on, reads as flame.
            settings.TextureName = @"Gfx/FX/Smoke";

            settings.MaxParticles = 4096;

            // Short-lived beside the smoke's 2 seconds, so the flames stay close to the ship.
            settings.Duration = TimeSpan.FromSeconds(0.8f);

            settings.DurationRandomness = 0.5f;

            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 2;

            settings.MinVerticalVelocity = 2;
            settings.MaxVerticalVelocity = 6;

            // Hot air lifts the flames.
            settings.Gravity = new Vector3(0, 0, 15);

            settings.EndVelocity = 0.5f;

            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            settings.MinColor = new Color(1.0f, 0.35f, 0.05f, 0.4f);
            settings.MaxColor = new Color(1.0f, 0.75f, 0.2f, 0.8f);

            // Smaller than the smoke and growing less.
            settings.MinStartSize = 2;
            settings.MaxStartSize = 4;

            settings.MinEndSize = 5;
            settings.MaxEndSize = 8;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }
    }
}
