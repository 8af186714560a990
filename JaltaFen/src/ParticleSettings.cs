#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// The constants one particle system is built from. Each subclass of ParticleSystem fills them
    /// in InitializeSettings; the defaults below apply to anything it leaves alone.
    /// </summary>
    public class ParticleSettings
    {
        /// <summary>
        /// Texture asset drawn on every particle.
        /// </summary>
        public string TextureName = null;

        /// <summary>
        /// Size of the circular queue. New particles are dropped while it is full.
        /// </summary>
        public int MaxParticles = 100;

        /// <summary>
        /// Base lifetime of a particle.
        /// </summary>
        public TimeSpan Duration = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Fraction of Duration by which each particle's lifetime is varied at random.
        /// </summary>
        public float DurationRandomness = 0;

        /// <summary>
        /// Random speed added at spawn across the water plane (X and Y), in a random direction.
        /// </summary>
        public float MinHorizontalVelocity = 0;
        public float MaxHorizontalVelocity = 0;

        /// <summary>
        /// Random speed added at spawn along Z (up).
        /// </summary>
        public float MinVerticalVelocity = 0;
        public float MaxVerticalVelocity = 0;

        /// <summary>
        /// Constant acceleration over each particle's life.
        /// </summary>
        public Vector3 Gravity = Vector3.Zero;

        /// <summary>
        /// Speed at the end of a particle's life as a fraction of its starting speed: 1 keeps it,
        /// 0 brings it to rest.
        /// </summary>
        public float EndVelocity = 1;

        /// <summary>
        /// Each particle picks a tint between these two.
        /// </summary>
        public Color MinColor = Color.White;
        public Color MaxColor = Color.White;

        /// <summary>
        /// Spin in radians per second, picked per particle.
        /// </summary>
        public float MinRotateSpeed = 0;
        public float MaxRotateSpeed = 0;

        /// <summary>
        /// Size at birth and at death, picked per particle.
        /// </summary>
        public float MinStartSize = 100;
        public float MaxStartSize = 100;

        public float MinEndSize = 100;
        public float MaxEndSize = 100;

        /// <summary>
        /// How the particles blend onto the scene.
        /// </summary>
        public BlendState BlendState = BlendState.NonPremultiplied;
    }
}
