/*
 * Holds only a position and velocity for a particle, with no size, rotation or body.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace JaltaFen.RENNERIXFluidSim
{
    public class TracerParticle
    {
        public Vector3 mPosition = Vector3.Zero;//Position of particle
        public Vector3 mVelocity = Vector3.Zero;//Velocity of particle

    }
}
