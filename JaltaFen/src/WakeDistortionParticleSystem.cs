/*
 * Fills the ParticleSystem base's settings for wake splashes through InitializeSettings, using
 * more particles (8192) and a shorter duration (1 s) than SmokeParticleSystem.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
#endregion

namespace JaltaFen 
{
    /// <summary>
    /// Custom particle system for the splashes of a wake.
    /// </summary>
    public class WakeDistortionParticleSystem : ParticleSystem
    {
        public WakeDistortionParticleSystem(ContentManager content)
            : base(content)
        { }


        /// <summary>
        /// Set up the constants that will control the look of this emitter.
        /// </summary>
        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = @"Gfx/FX/SplashTex";

            settings.MaxParticles = 8192;

            settings.Duration = TimeSpan.FromSeconds(1);

            settings.DurationRandomness = 0.5f;

            settings.MinHorizontalVelocity = -0.15f;
            settings.MaxHorizontalVelocity = 0.15f;


            // Both vertical bounds are zero (-0 equals 0 for floats), so only the horizontal range
            // of -0.15 to 0.15 is left to vary.
            settings.MinVerticalVelocity = -0;
            settings.MaxVerticalVelocity = 0;

            settings.EndVelocity = 0.95f;

            // Min and max colors are equal, as are the start sizes (5) and the end sizes (2)
            // below, which leaves none of these values a range to vary in.
            settings.MinColor = Color.White;
            settings.MaxColor = Color.White;

            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            settings.MinStartSize = 5;
            settings.MaxStartSize = 5;

            settings.MinEndSize = 2;
            settings.MaxEndSize = 2;

            // Sets AlphaBlend explicitly, whereas the smoke system assigns no BlendState.
            settings.BlendState = BlendState.AlphaBlend;

        }
    }
}
