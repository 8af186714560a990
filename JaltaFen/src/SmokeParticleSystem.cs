/*
 * Supplies smoke values to the ParticleSystem base by overriding InitializeSettings, while the
 * constructor only hands the ContentManager to the base.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// Custom particle system for creating a plume of smoke.
    /// </summary>
    public class SmokeParticleSystem : ParticleSystem
    {
        public SmokeParticleSystem(ContentManager content)
            : base(content)
        { }


        /// <summary>
        /// Set up the constants that will control the look of this emitter.
        /// </summary>
        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = @"Gfx/FX/Smoke";

            settings.MaxParticles = 4096;

            settings.Duration = TimeSpan.FromSeconds(2);            

            settings.MinHorizontalVelocity = -0.2f;
            settings.MaxHorizontalVelocity = 0.2f;

            // The vertical range (-5 to 8, width 13) is far wider than the horizontal one (-0.2 to
            // 0.2, width 0.4).
            settings.MinVerticalVelocity = -5f;
            settings.MaxVerticalVelocity = 8f;

            settings.Gravity = new Vector3(10, -10, -5);

            settings.EndVelocity = 0.75f;

            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            // Both colors keep alpha 1, and only the equal RGB channels vary, from 0.05 to 0.3.
            settings.MinColor = new Color(0.05f, 0.05f, 0.05f, 1.0f);
            settings.MaxColor = new Color(0.3f, 0.3f, 0.3f, 1.0f);
          
            // End sizes of 10 to 16 sit above start sizes of 8 to 12, and the two ranges overlap
            // only between 10 and 12.
            settings.MinStartSize = 8;
            settings.MaxStartSize = 12;

            settings.MinEndSize = 10;
            settings.MaxEndSize = 16;


        }


    }
}
