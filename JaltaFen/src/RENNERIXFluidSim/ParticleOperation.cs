/*
 * Runs a particle system as a chain of operations over two shared lists: an active list and a free
 * pool of reusable particles. ParticleGroup calls each registered operation in order on every
 * update, and the operations move particles between the lists. The emitter takes from the front of
 * the free pool, creates or re-enables a physics body and appends the particle to the active list.
 * The age killer disables bodies and returns expired or out-of-world particles to the front of the
 * pool. A collision callback copies a body's state back into its particle and hands the contact
 * point to the fluid body solver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using GameFramework;
using FarseerVortonPhysics;
using FarseerVortonPhysics.Dynamics;
using FarseerVortonPhysics.Dynamics.Contacts;
using FarseerVortonPhysics.Factories;

namespace JaltaFen.RENNERIXFluidSim
{
    /// <summary>
    /// Base for operations. The default Operate does nothing, so a subclass that does not override
    /// it leaves the lists untouched.
    /// </summary>
    public class IParticleOperation
    {
        public IParticleOperation()
        {
        }
        ~IParticleOperation()
        {
        }
        public virtual void Operate(List<Particle> ActiveList, List<Particle> FreeList, float timeStep, int uFrame)
        { }
    }
    public class ParticleGroup
    {
        public List<Particle> FreeList;
        public List<Particle> ActiveList;
        public List<IParticleOperation> mParticleOps = new List<IParticleOperation>();
        public ParticleGroup()
        { }
        ~ParticleGroup()
        {
            mParticleOps.Clear();
        }

        /// <summary>
        /// Operations run in list order over the same two lists, so later operations see particles
        /// moved by earlier ones.
        /// </summary>
        public void Update(float timeStep, int uFrame)
        {
            int uCount = mParticleOps.Count();
            for (int i = 0; i < uCount; i++)
            {
                IParticleOperation Op = mParticleOps[i];
                Op.Operate(ActiveList, FreeList, timeStep, uFrame);
            }
        }
    }

    public class PclOpEmit : IParticleOperation
    {
        /// <summary>
        /// While this is false, the collision callback returns at once and contacts proceed as
        /// plain physics.
        /// </summary>
        static bool g_DoSpecColl = false;
        public Vector3 mTopCorner = new Vector3();
        public Vector3 mBottomCorner = Vector3.Zero;
        public Particle mTemplate = new Particle();
        public Particle mSpread = new Particle();
        float g_WakeSpread = 0.5f;
        float g_SpawnSpread = 0.25f;
        static float WakeLife = 0.5f;
        static float WakeSize = 0.5f;
        static float g_WakeFactor = -0.85f;
        public bool IsVortonList;
        /// <summary>
        /// Returns true on every path, so the contact is never cancelled. It expects BodyA's
        /// UserData to be the Particle that the emitter attached.
        /// </summary>
        public static bool OnPCollisionWRespect(Fixture A, Fixture B, Contact C)
        {
            if (!g_DoSpecColl)
                return true;

            Body BodyA = A.Body;
            Body BodyB = B.Body;
            Particle P = (Particle)BodyA.UserData;
            if (C.Manifold.PointCount == 0)
                return true;                                   //Kind of useless fixture update
            // Syncs the particle from its body so that the solver sees the body's current state.
            P.mVelocity = new Vector3(BodyA.LinearVelocity, 0);
            P.mPosition.X = BodyA.Position.X;
            P.mPosition.Y = BodyA.Position.Y;
            FarseerVortonPhysics.Common.FixedArray2<Vector2> PointArray;
            Vector2 Normal;
            C.GetWorldManifold(out Normal, out PointArray);
            // Only the first manifold point is used, placed at the fluid height.
            JaltaFen.RENNERIXFluidSim.FluidBodySim.SolveSphereToVorton(P,
                new Vector3(PointArray[0].X, PointArray[0].Y, Game.GameMan.FluidHeight));
            P.HasHadContact = true;
            return true;
        }

        /// <summary>
        /// The last parameter is a float, so this is an overload rather than an override of the
        /// base Operate. It runs only when called through a PclOpEmit reference.
        /// </summary>
        public void Operate(List<Particle> ActiveList, List<Particle> FreeList, float timeStep, float uFrame)
        {
            //Spawner enumeration and emission
            for (int i = 0; i < Game.GameMan.CurLevelInfo.SpawnPoints.Count; i++)
            {
                GameManager.VortonSpawner VS = Game.GameMan.CurLevelInfo.SpawnPoints[i];
                // Each spawner's share of the emission is its circular area divided by the total
                // spawn area.
                float flowrate = ((float)(Math.PI) * VS.SpawnRadius * VS.SpawnRadius) / Game.GameMan.CurLevelInfo.TotalSpawnArea;
                // The expected number of emissions this step plus the carried fraction; mAgeMax is
                // a divisor and must be positive. For example, flowrate 0.25, timeStep 0.1 and
                // MAX_VORTONS/mAgeMax of 100 add 2.5, so two particles are emitted and 0.5 is
                // carried over.
                float emitrate = (VS.mRemainder + (flowrate * timeStep * FluidBodySim.MAX_VORTONS / Game.GameMan.FluidSim2.mPclOpKillAgeVortons.mAgeMax));
                int numthismany = (int)emitrate;                
                // Keeping the fraction lets a slow spawner still emit over several steps instead
                // of rounding to zero each time.
                VS.mRemainder = emitrate - numthismany;
                for (int j = 0; j < numthismany; j++)
                {
                    // Emission stops silently when the free pool is empty; no new particle is
                    // allocated.
                    if (FreeList.Count > 0)
                    {
                        //Spawn position
                        Vector3 vSpawnPoint = Vector3.Zero;
                        vSpawnPoint = VS.SpawnPos;
                        // The jitter is uniform within a square of side SpawnRadius centred on the
                        // spawn position.
                        vSpawnPoint.X += (float)(Game.GameMan.LevelRandom.NextDouble() - 0.5) * VS.SpawnRadius;
                        vSpawnPoint.Y += (float)(Game.GameMan.LevelRandom.NextDouble() - 0.5) * VS.SpawnRadius;

                        //** Check for spawn point contamination
                        float HeightAtPt = Game.GameMan.FluidSim2.HtAtPt(ref vSpawnPoint);
                        // A point where the terrain is at or above the fluid surface is skipped
                        // and not retried, so that emission slot is lost for this step.
                        if (HeightAtPt >= Game.GameMan.FluidHeight)
                            continue;

                        // Takes from the front, where the age killer puts reclaimed particles, so
                        // recently reclaimed ones are reused first.
                        Particle p = FreeList[0];
                        p.mPosition = vSpawnPoint;
                        p.mPosition.Z = Game.GameMan.FluidHeight;
                        p.mVelocity = VS.SpawnVel;
                        //Randomise Velocity
                        float vel_mag = p.mVelocity.Length();
                        // The jitter is proportional to speed, so a zero spawn velocity stays
                        // zero.
                        p.mVelocity.X += Particle.RandomSpread(vel_mag * g_SpawnSpread);
                        p.mVelocity.Y += Particle.RandomSpread(vel_mag * g_SpawnSpread);
                        p.mSize = mTemplate.mSize + Particle.RandomSpread(mSpread.mSize);
                        // Life varies from 0.9 to 1.1 times SpawnLife.
                        p.mLifeLeft = VS.SpawnLife * (0.9f + 0.2f * (float)Game.GameMan.LevelRandom.NextDouble());
                        Body Body1;
                        // A body is created once per particle and then reused; reclaimed particles
                        // only need re-enabling.
                        if (p.mPhysBody == null)
                        {
                            Body1 = BodyFactory.CreateRectangle(Game.GameMan.VortonWorld, p.mSize, p.mSize, 0.1f);
                            Body1.CollisionCategories = FarseerVortonPhysics.Dynamics.Category.Cat4;
                            // Category 4 bodies collide only with category 5, so particles do not
                            // collide with each other.
                            Body1.CollidesWith = FarseerVortonPhysics.Dynamics.Category.Cat5;
                            Body1.IgnoreCCD = true;
                            Body1.OnCollision += OnPCollisionWRespect;
                            Body1.UserData = p;
                            Body1.Friction = 0.0f;
                            Body1.Restitution = 0.3f;
                            p.mPhysBody = Body1;
                            p.mPhysBody.BodyType = FarseerVortonPhysics.Dynamics.BodyType.Dynamic;
                        }
                        else
                            p.mPhysBody.Enabled = true;

                        Vector2 VVP = new Vector2(vSpawnPoint.X, vSpawnPoint.Y);
                        // Moves the reused body to its new spot without generating contacts from
                        // its old place.
                        p.mPhysBody.SetTransformIgnoreContacts(ref VVP, 0f);
                        p.mPhysBody.LinearVelocity = new Vector2(p.mVelocity.X, p.mVelocity.Y);

                        // Remove drops the first match, which is this particle at index 0.
                        FreeList.Remove(p);
                        ActiveList.Add(p);
                    }
                }
            }
            //"Player enumeration and emission"
            for (int i = 0; i < Game.GameMan.Players.Count; i++)
            {
                // Each player adds at most one wake particle per call, as long as the pool is not
                // empty.
                Player P = Game.GameMan.Players[i];
                if (FreeList.Count > 0)
                {
                    Vector3 VP = new Vector3(P.Pos, Game.GameMan.FluidHeight);
                    Particle p = FreeList[0];
                    p.mPosition = VP;
                    p.mPosition.Z = Game.GameMan.FluidHeight;
                    // The wake moves against the player at 0.85 of the player's velocity.
                    p.mVelocity = new Vector3(g_WakeFactor * P.Vel, 0);
                    //Randomise Velocity
                    float vel_mag = p.mVelocity.Length();
                    p.mVelocity.X += Particle.RandomSpread(vel_mag * g_WakeSpread);
                    p.mVelocity.Y += Particle.RandomSpread(vel_mag * g_WakeSpread);
                    // Size scales with speed and caps at the full WakeSize. For example, speed 12
                    // gives 0.2 + 0.4 = 0.6 and a size of 0.3, and any speed from 24 upward gives
                    // 1.
                    float VelPerc = 0.2F + P.Vel.Length() / 30f;
                    if (VelPerc > 1f)
                        VelPerc = 1f;
                    p.mSize = WakeSize * VelPerc;
                    p.mLifeLeft = WakeLife;
                    Body Body1;
                    if (p.mPhysBody == null)
                    {
                        // Here the body's sides are drawn from the template and spread
                        // independently, not from p.mSize.
                        Body1 = BodyFactory.CreateRectangle(Game.GameMan.VortonWorld, mTemplate.mSize + Particle.RandomSpread(mSpread.mSize), mTemplate.mSize + Particle.RandomSpread(mSpread.mSize), 0.1f);
                        Body1.CollisionCategories = FarseerVortonPhysics.Dynamics.Category.Cat4;
                        Body1.CollidesWith = FarseerVortonPhysics.Dynamics.Category.Cat5;
                        Body1.IgnoreCCD = true;
                        Body1.OnCollision += OnPCollisionWRespect;
                        Body1.UserData = p;
                        Body1.Friction = 0.0f;
                        Body1.Restitution = 0.3f;
                        p.mPhysBody = Body1;
                        p.mPhysBody.BodyType = FarseerVortonPhysics.Dynamics.BodyType.Dynamic;
                    }
                    else
                        p.mPhysBody.Enabled = true;

                    Vector2 VVP = new Vector2(VP.X, VP.Y);
                    p.mPhysBody.SetTransformIgnoreContacts(ref VVP, 0f);
                    p.mPhysBody.LinearVelocity = new Vector2(p.mVelocity.X, p.mVelocity.Y);

                    FreeList.Remove(p);
                    ActiveList.Add(p);
                }
            }
        }
    }

    public class PclOpFindBoundingBox : IParticleOperation
    {
        public Vector3 mMinCorner;
        public Vector3 mMaxCorner;
 
        public PclOpFindBoundingBox()
            : base()
        {
            // The corners start inverted at the float extremes.
            this.mMinCorner = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            this.mMaxCorner = -this.mMinCorner;
        }

        public override void Operate(List<Particle> particles, List<Particle> freelist, float timeStep, int uFrame)
        {
            this.mMinCorner = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            this.mMaxCorner = -this.mMinCorner;
            // FindBoundingBox overwrites both corners with the world box, so the reset values
            // above do not survive the call.
            Particle.FindBoundingBox(particles, ref this.mMinCorner, ref this.mMaxCorner);
        }

        public Vector3 GetMinCorner()
        {
            return this.mMinCorner;
        }

        public Vector3 GetMaxCorner()
        {
            return this.mMaxCorner;
        }
    }
    /// <summary>
    /// Not derived from IParticleOperation and with a different parameter order, so it is called
    /// directly rather than through a ParticleGroup.
    /// </summary>
    public class PclOpKillAge
    {
        /// <summary>
        /// The lifetime that the emitter divides by to size its emission rate.
        /// </summary>
        public float mAgeMax;
 
        public PclOpKillAge()
        {
            this.mAgeMax = 0f;
        }

        public void Operate(List<Particle> particles, List<Particle> freelist, float uFrame, float TimeDelta)
        {
            Vector3 Dims = Game.GameMan.mHeightMapObj.GetWorldDims();
            int itWhile = 0;

            // The index advances only when a particle survives, because Remove shifts the next
            // particle into the current slot.
            while (itWhile < particles.Count())
            {
                Particle p = particles[itWhile];
                // Life drops by the fourth argument, TimeDelta, not by uFrame.
                p.mLifeLeft -= TimeDelta;
                // A particle survives only if it has life left and its X,Y lies inside [0, Dims.X]
                // by [0, Dims.Y].
                if (p.mLifeLeft >= 0f && p.mPosition.X >= 0f && p.mPosition.Y >= 0f &&
                    p.mPosition.X <= Dims.X && p.mPosition.Y <= Dims.Y)
                {
                    itWhile++;
                    continue;
                }
                // The body stays in the physics world and is reused when the emitter re-enables
                // it.
                if (p.mPhysBody != null)
                    p.mPhysBody.Enabled = false;
                particles.Remove(p);
                // Inserting at the front makes this the next particle the emitter takes.
                freelist.Insert(0, p);
            }
        }
    }
    /// <summary>
    /// Adds nothing to the base, so its Operate is the empty default.
    /// </summary>
    public class PclOpVortonSim : IParticleOperation
    {
        public PclOpVortonSim()
        {


        }
    }
}
