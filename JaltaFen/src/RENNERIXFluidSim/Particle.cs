/*
 * Models a single fluid particle (vorton) with a position, velocity, rotation and diameter, plus
 * the vortex math that reads and sets the velocity it induces at a point. AccumulateVelocity adds
 * one particle's effect to a caller's running total, and AssignByVelocity works the other way,
 * choosing a vorticity that yields a wanted velocity. Static helpers advance a slice of a particle
 * list and give random jitter from the level's shared random source. When advancing, a particle
 * either copies its position from a linked physics body or integrates its own velocity. Angular
 * velocity is stored as half the vorticity, and size is always a diameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace JaltaFen.RENNERIXFluidSim
{
    public class Particle
    {
        public Vector3 mPosition = Vector3.Zero;//Position of particle
        public Vector3 mVelocity = Vector3.Zero;//Velocity of particle
        public Vector3 mOrientation = Vector3.Zero;//Angular position of particle
        public Vector3 mAngularVelocity = Vector3.Zero;//Angular velocity of particle

        const float FourPi = 4f * Pi;
        const float OneOverFourPi = 0.0795774623523273f;//1/(4pi)
        const float FourPiOver3 = 4.18879010060272f;//4pi/3
        const float TwoThirds = 2f / 3f;
        const float OneThird = 1f / 3f;
        /// <summary>
        /// Added to squared distances so that a query at the particle's own position gives a finite
        /// inverse length instead of a division by zero.
        /// </summary>
        const float sAvoidSingularity = 0.000001192093f;
        const float Pi = 3.14159265358979312f;
        const float PiOver6 = Pi/6;
        public float mSize;//Diameter Size - NOT radius
        public float mLifeLeft;//Seconds left to live
        public bool HasHadContact;
        public FarseerVortonPhysics.Dynamics.Body mPhysBody;    //NULL by default

        public Particle(ref Vector3 vPos, ref Vector3 vVort, float fRadius)
        {
            mPosition = vPos;
            mAngularVelocity = vVort;
            mSize = fRadius;
            // SetRadius overwrites the line above, so mSize ends as the diameter, 2*fRadius.
            this.SetRadius(fRadius);
        }
        /// <summary>
        /// Adds the velocity this vorton induces at vPosQuery to the caller's vVelocity.
        /// </summary>
        public void AccumulateVelocity(ref Vector3 vVelocity, Vector3 vPosQuery)
        {
            Vector3 diff = vPosQuery - mPosition;
            // The squared radius, (mSize/2)^2, compared against the squared distance below.
            float radius_squared = mSize * mSize * 0.25f;
            float r_mag_squared = diff.LengthSquared() + sAvoidSingularity;
            float inv_mag = 1f / (float)Math.Sqrt(r_mag_squared);
            // Inside the core the term scales with R^2 over r^3; outside it scales with 1/r. For
            // example, mSize 2 gives R^2 = 1, and a query 2 away (r^2 about 4) takes the outer
            // branch with a factor of 2/3 * 1/2 = 1/3 on the cross product.
            if (r_mag_squared < radius_squared)
            {
                vVelocity += (OneThird * radius_squared * mSize) * Vector3.Cross(this.mAngularVelocity, diff) * (inv_mag / r_mag_squared);
            }
            else
            {
                vVelocity += (OneThird * mSize) * Vector3.Cross(this.mAngularVelocity, diff) * inv_mag;
            }
        }

        public void AssignByVelocity(Vector3 vQueryPosition, Vector3 velocity)
        {
            Vector3 posDelta = vQueryPosition - mPosition;
            float l = posDelta.Length();
            Vector3 cross; Vector3.Cross(ref posDelta, ref velocity, out cross);
            // A query at the particle's own position gives a zero cross product and so zero
            // vorticity. A zero mSize makes the volume zero and the result non-finite.
            Vector3 Vort = FourPi * l * cross / GetVolume();
            this.SetVorticity(ref Vort);
        }
        public Vector3 GetVorticity()
        {
            // Vorticity is twice the stored angular velocity, the inverse of SetVorticity.
            return this.mAngularVelocity * 2f;
        }
        public void SetVorticity(ref Vector3 vort)
        {
            this.mAngularVelocity = (vort) * 0.5f;
        }

        public float GetRadius()
        {
            return (this.mSize) * 0.5f;
        }
        public void SetRadius(float radius)
        {
            this.mSize = 2f * (radius);
        }

        public static float RandomSpread(float fSpread)
        {
            // NextDouble lies in [0,1), so the result is uniform in [-fSpread/2, fSpread/2). For
            // example, fSpread 1 gives values from -0.5 up to 0.5.
            float val = fSpread * ((float)Game.GameMan.LevelRandom.NextDouble() - 0.5f);
            return val;
        }

        public static Vector3 RandomSpread(Vector3 vSpread)
        {
            return new Vector3(RandomSpread(vSpread.X), RandomSpread(vSpread.Y), RandomSpread(vSpread.Z));
        }

        public void Copy(Particle ToCopy)
        {
            // HasHadContact and mPhysBody are not copied, so the copy keeps its own body link.
            this.mPosition = ToCopy.mPosition;
            this.mVelocity = ToCopy.mVelocity;
            this.mOrientation = ToCopy.mOrientation;
            this.mAngularVelocity = ToCopy.mAngularVelocity;
            this.mSize = ToCopy.mSize;
            mLifeLeft = ToCopy.mLifeLeft;
        }

        public Particle()
        { }

        public Particle(ref Vector3 vPos, ref Vector3 vAngVel)
        {
            mPosition = vPos;
            mAngularVelocity = vAngVel;
        }

        public float GetVolume()
        {
            // Sphere volume from the diameter, pi/6 * D^3; for example, D = 2 gives about 4.19.
            float vol = PiOver6 * mSize * mSize * mSize;
            return vol;
        }

        public static void AdvectVortonParticlesSlice(List<Particle> particles, float timeStep, int itStart, int itEnd)
        {
            // Processes indices from itStart up to but not including itEnd, so a list can be split
            // into disjoint slices.
            for (int i = itStart; i < itEnd; i++)
            {
                Particle p = particles[i];
                Vector3 newVelocity = Vector3.Zero;
                if (p.mPhysBody != null)
                {
                    // With a body, the velocity and X,Y come from the physics step, and Z is left
                    // as it was.
                    p.mVelocity = new Vector3(p.mPhysBody.LinearVelocity, 0);
                    p.mPosition.X = p.mPhysBody.Position.X;
                    p.mPosition.Y = p.mPhysBody.Position.Y;

                }
                else
                {
                    // newVelocity stays zero here, so the velocity is unchanged and the position
                    // takes one explicit Euler step.
                    p.mVelocity += newVelocity;
                    p.mPosition += p.mVelocity * timeStep;
                }
            }
        }

        public static void FindBoundingBox(List<Particle> particles, ref Vector3 minCorner, ref Vector3 maxCorner)
        {
            Vector3 Dims = Game.GameMan.mHeightMapObj.GetWorldDims();
            // The particle list is not read. The box spans the world dimensions from the origin
            // and is flat at the fluid height.
            minCorner = Vector3.Zero;
            minCorner.Z = Game.GameMan.FluidHeight;
            maxCorner = Dims;
            maxCorner.Z = Game.GameMan.FluidHeight;

        }

        private Vector3 ComputeCenterOfMass(List<Particle> particles)
        {
            Vector3 centerOfMass = Vector3.Zero;
            int count = particles.Count();
            for (int i = 0; i < count; i++)
            {
                Particle p = particles[i];
                centerOfMass += p.mPosition;
            }
            // An empty list divides zero by zero, giving NaN components.
            centerOfMass /= (float)count;

            return centerOfMass;
        }
    }
}
