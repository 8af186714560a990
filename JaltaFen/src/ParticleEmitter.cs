#region Using Statements
using System;
using Microsoft.Xna.Framework;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// Feeds a particle system at a steady rate from a moving point. Particles are spread along
    /// the line from the last position to the new one, so a fast ship leaves an even trail rather
    /// than clumps.
    /// </summary>
    public class ParticleEmitter
    {
        ParticleSystem particleSystem;

        /// <summary>
        /// Seconds between two particles. float.MaxValue stops emission.
        /// </summary>
        public float timeBetweenParticles;

        /// <summary>
        /// Where and how fast the last Update emitted from. Callers may set them to move the
        /// emitter without leaving a trail.
        /// </summary>
        public Vector3 previousPosition;
        public Vector3 previousVelocity;

        /// <summary>
        /// Each particle starts up to this far either way from the emit point, per axis.
        /// </summary>
        public Vector3 SpawnVariation;

        /// <summary>
        /// Time carried over to the next Update that was too short for another particle.
        /// </summary>
        float timeLeftOver;

        static Random random = new Random();

        public ParticleEmitter(ParticleSystem particleSystem, float particlesPerSecond, Vector3 initialPosition)
        {
            this.particleSystem = particleSystem;

            timeBetweenParticles = 1.0f / particlesPerSecond;

            previousPosition = initialPosition;
        }

        /// <summary>
        /// Emits this frame's particles between the previous and the new position, their velocity
        /// moving from the previous to the new velocity along the way.
        /// </summary>
        public void Update(GameTime gameTime, Vector3 newPosition, Vector3 newVelocity)
        {
            Emit(gameTime, newPosition, previousVelocity, newVelocity);
        }

        /// <summary>
        /// For the boost jets: every particle takes the new velocity, and time gathered while the
        /// jet was stopped (timeBetweenParticles = float.MaxValue) is dropped, so it restarts
        /// without a burst.
        /// </summary>
        public void BoostUpdate(GameTime gameTime, Vector3 newPosition, Vector3 newVelocity)
        {
            if (timeLeftOver > timeBetweenParticles)
                timeLeftOver = 0;

            Emit(gameTime, newPosition, newVelocity, newVelocity);
        }

        void Emit(GameTime gameTime, Vector3 newPosition, Vector3 startVelocity, Vector3 newVelocity)
        {
            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            if (elapsedTime > 0)
            {
                float timeToSpend = timeLeftOver + elapsedTime;
                float currentTime = -timeLeftOver;

                while (timeToSpend > timeBetweenParticles)
                {
                    currentTime += timeBetweenParticles;
                    timeToSpend -= timeBetweenParticles;

                    // How far through this frame the particle is due.
                    float mu = currentTime / elapsedTime;

                    Vector3 position = Vector3.Lerp(previousPosition, newPosition, mu);
                    Vector3 velocity = Vector3.Lerp(startVelocity, newVelocity, mu);

                    position.X += SpawnVariation.X * (float)(random.NextDouble() * 2 - 1);
                    position.Y += SpawnVariation.Y * (float)(random.NextDouble() * 2 - 1);
                    position.Z += SpawnVariation.Z * (float)(random.NextDouble() * 2 - 1);

                    particleSystem.AddParticle(position, velocity);
                }

                timeLeftOver = timeToSpend;
            }

            previousPosition = newPosition;
            previousVelocity = newVelocity;
        }
    }
}
