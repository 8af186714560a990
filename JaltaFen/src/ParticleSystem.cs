#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using GameFramework;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// A batch of particles animated on the GPU. Each particle is four ParticleVertex corners that
    /// hold its start position, velocity, random values and birth time; the shader works out where
    /// it is from those and CurrentTime, so the CPU only adds and retires particles.
    /// The corners live in a circular queue split by four indices, in queue order:
    /// firstActive..firstNew are on the GPU and drawn, firstNew..firstFree are added but not yet
    /// uploaded, firstFree..firstRetired are free, and firstRetired..firstActive have expired but
    /// may still be in use by frames the GPU has not finished, so they wait a few draws.
    /// Update (and AddParticle) run on the update thread and Draw on the main thread, so the queue
    /// indices are only touched under queueLock, and only Draw touches the vertex buffer.
    /// </summary>
    public class ParticleSystem
    {
        ParticleSettings settings = new ParticleSettings();
        ContentManager content;

        /// <summary>
        /// This system's own copy of the particle effect, so each system can pick its technique.
        /// </summary>
        public Effect particleEffect;

        EffectParameter effectViewParameter;
        EffectParameter effectProjectionParameter;
        EffectParameter effectViewportScaleParameter;
        EffectParameter effectTimeParameter;

        ParticleVertex[] particles;
        DynamicVertexBuffer vertexBuffer;
        IndexBuffer indexBuffer;

        int firstActiveParticle;
        int firstNewParticle;
        int firstFreeParticle;
        int firstRetiredParticle;

        float currentTime;
        /// <summary>
        /// Draw calls since the queue was last empty; retired particles are stamped with it.
        /// </summary>
        int drawCounter;
        /// <summary>
        /// Lifetime after which a particle is retired (the longest a random one can last).
        /// </summary>
        float retireAge;

        object queueLock = new object();
        static Random random = new Random();

        public ParticleSystem(ContentManager content)
        {
            this.content = content;
        }

        /// <summary>
        /// Subclasses fill in the settings here.
        /// </summary>
        protected virtual void InitializeSettings(ParticleSettings settings)
        {
        }

        public void Initialize()
        {
            InitializeSettings(settings);

            retireAge = (float)settings.Duration.TotalSeconds * (1 + settings.DurationRandomness);

            particles = new ParticleVertex[settings.MaxParticles * 4];

            for (int i = 0; i < settings.MaxParticles; i++)
            {
                particles[i * 4 + 0].Corner = new Short2(-1, -1);
                particles[i * 4 + 1].Corner = new Short2(1, -1);
                particles[i * 4 + 2].Corner = new Short2(1, 1);
                particles[i * 4 + 3].Corner = new Short2(-1, 1);
            }
        }

        public void LoadContent()
        {
            GraphicsDevice device = GameFrame.graphics.GraphicsDevice;

            LoadParticleEffect();

            vertexBuffer = new DynamicVertexBuffer(device, ParticleVertex.VertexDeclaration,
                                                   settings.MaxParticles * 4, BufferUsage.WriteOnly);

            // Two triangles per particle over its four corners.
            ushort[] indices = new ushort[settings.MaxParticles * 6];

            for (int i = 0; i < settings.MaxParticles; i++)
            {
                indices[i * 6 + 0] = (ushort)(i * 4 + 0);
                indices[i * 6 + 1] = (ushort)(i * 4 + 1);
                indices[i * 6 + 2] = (ushort)(i * 4 + 2);

                indices[i * 6 + 3] = (ushort)(i * 4 + 0);
                indices[i * 6 + 4] = (ushort)(i * 4 + 2);
                indices[i * 6 + 5] = (ushort)(i * 4 + 3);
            }

            indexBuffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            indexBuffer.SetData(indices);
        }

        /// <summary>
        /// Clones the shared effect and sets the parameters that never change for this system.
        /// </summary>
        void LoadParticleEffect()
        {
            Effect effect = content.Load<Effect>("Shaders/ParticleEffect");

            particleEffect = effect.Clone();
            particleEffect.CurrentTechnique = particleEffect.Techniques["Particles"];

            EffectParameterCollection parameters = particleEffect.Parameters;

            effectViewParameter = parameters["View"];
            effectProjectionParameter = parameters["Projection"];
            effectViewportScaleParameter = parameters["ViewportScale"];
            effectTimeParameter = parameters["CurrentTime"];

            parameters["Duration"].SetValue((float)settings.Duration.TotalSeconds);
            parameters["DurationRandomness"].SetValue(settings.DurationRandomness);
            parameters["Gravity"].SetValue(settings.Gravity);
            parameters["EndVelocity"].SetValue(settings.EndVelocity);
            parameters["MinColor"].SetValue(settings.MinColor.ToVector4());
            parameters["MaxColor"].SetValue(settings.MaxColor.ToVector4());

            parameters["RotateSpeed"].SetValue(new Vector2(settings.MinRotateSpeed, settings.MaxRotateSpeed));
            parameters["StartSize"].SetValue(new Vector2(settings.MinStartSize, settings.MaxStartSize));
            parameters["EndSize"].SetValue(new Vector2(settings.MinEndSize, settings.MaxEndSize));

            parameters["Texture"].SetValue(content.Load<Texture2D>(settings.TextureName));
        }

        /// <summary>
        /// Drops every particle at once.
        /// </summary>
        public void Clear()
        {
            lock (queueLock)
            {
                firstActiveParticle = 0;
                firstNewParticle = 0;
                firstFreeParticle = 0;
                firstRetiredParticle = 0;
                currentTime = 0;
                drawCounter = 0;
            }
        }

        /// <summary>
        /// Advances the clock, retires expired particles and frees the retired ones the GPU is done with.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            lock (queueLock)
            {
                currentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

                RetireActiveParticles();
                FreeRetiredParticles();

                // With nothing alive the clock restarts, which keeps the float precise.
                if (firstActiveParticle == firstFreeParticle)
                    currentTime = 0;

                if (firstRetiredParticle == firstActiveParticle)
                    drawCounter = 0;
            }
        }

        void RetireActiveParticles()
        {
            // Only uploaded particles can be retired; they were added in order, so the first young
            // one ends the search.
            while (firstActiveParticle != firstNewParticle)
            {
                float age = currentTime - particles[firstActiveParticle * 4].Time;

                if (age < retireAge)
                    break;

                // From here on the Time field holds the draw count it was retired at.
                particles[firstActiveParticle * 4].Time = drawCounter;

                firstActiveParticle++;
                if (firstActiveParticle >= settings.MaxParticles)
                    firstActiveParticle = 0;
            }
        }

        void FreeRetiredParticles()
        {
            // Three draws is enough for the GPU to have finished with a retired particle.
            while (firstRetiredParticle != firstActiveParticle)
            {
                int age = drawCounter - (int)particles[firstRetiredParticle * 4].Time;

                if (age < 3)
                    break;

                firstRetiredParticle++;
                if (firstRetiredParticle >= settings.MaxParticles)
                    firstRetiredParticle = 0;
            }
        }

        /// <summary>
        /// Uploads new particles and draws the live ones with this system's blend state and the
        /// given depth state.
        /// </summary>
        public void Draw(GameTime gameTime, ref Matrix projection, ref Matrix view, DepthStencilState depthStencilState)
        {
            GraphicsDevice device = GameFrame.graphics.GraphicsDevice;
            int firstActive, firstFree;

            lock (queueLock)
            {
                if (firstNewParticle != firstFreeParticle)
                    AddNewParticlesToVertexBuffer();

                firstActive = firstActiveParticle;
                firstFree = firstFreeParticle;
                effectTimeParameter.SetValue(currentTime);

                drawCounter++;
            }

            if (firstActive == firstFree)
                return;

            effectViewParameter.SetValue(view);
            effectProjectionParameter.SetValue(projection);
            effectViewportScaleParameter.SetValue(new Vector2(0.5f / device.Viewport.AspectRatio, -0.5f));

            BlendState oldBlend = device.BlendState;
            DepthStencilState oldDepth = device.DepthStencilState;
            RasterizerState oldRaster = device.RasterizerState;

            device.BlendState = settings.BlendState;
            device.DepthStencilState = depthStencilState;
            device.RasterizerState = RasterizerState.CullNone;

            device.SetVertexBuffer(vertexBuffer);
            device.Indices = indexBuffer;

            foreach (EffectPass pass in particleEffect.CurrentTechnique.Passes)
            {
                pass.Apply();

                if (firstActive < firstFree)
                {
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0,
                        firstActive * 6, (firstFree - firstActive) * 2);
                }
                else
                {
                    // The live range wraps round the end of the queue: draw it in two parts.
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0,
                        firstActive * 6, (settings.MaxParticles - firstActive) * 2);

                    if (firstFree > 0)
                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, firstFree * 2);
                }
            }

            device.BlendState = oldBlend;
            device.DepthStencilState = oldDepth;
            device.RasterizerState = oldRaster;
        }

        /// <summary>
        /// Copies the particles added since the last draw into the vertex buffer.
        /// </summary>
        void AddNewParticlesToVertexBuffer()
        {
            int stride = ParticleVertex.SizeInBytes;

            if (firstNewParticle < firstFreeParticle)
            {
                vertexBuffer.SetData(firstNewParticle * stride * 4, particles, firstNewParticle * 4,
                                     (firstFreeParticle - firstNewParticle) * 4, stride, SetDataOptions.NoOverwrite);
            }
            else
            {
                // The new range wraps round the end of the queue: upload it in two parts.
                vertexBuffer.SetData(firstNewParticle * stride * 4, particles, firstNewParticle * 4,
                                     (settings.MaxParticles - firstNewParticle) * 4, stride, SetDataOptions.NoOverwrite);

                if (firstFreeParticle > 0)
                {
                    vertexBuffer.SetData(0, particles, 0, firstFreeParticle * 4, stride, SetDataOptions.NoOverwrite);
                }
            }

            firstNewParticle = firstFreeParticle;
        }

        /// <summary>
        /// Adds one particle at position moving at velocity plus this system's random spread.
        /// Dropped when the queue is full.
        /// </summary>
        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            lock (queueLock)
            {
                int nextFreeParticle = firstFreeParticle + 1;
                if (nextFreeParticle >= settings.MaxParticles)
                    nextFreeParticle = 0;

                if (nextFreeParticle == firstRetiredParticle)
                    return;

                // Random speed across the water in a random direction, and random speed upwards.
                float horizontalVelocity = MathHelper.Lerp(settings.MinHorizontalVelocity, settings.MaxHorizontalVelocity,
                                                           (float)random.NextDouble());
                double horizontalAngle = random.NextDouble() * MathHelper.TwoPi;

                velocity.X += horizontalVelocity * (float)Math.Cos(horizontalAngle);
                velocity.Y += horizontalVelocity * (float)Math.Sin(horizontalAngle);
                velocity.Z += MathHelper.Lerp(settings.MinVerticalVelocity, settings.MaxVerticalVelocity,
                                              (float)random.NextDouble());

                // Four random bytes the shader uses for colour, size, spin and lifetime.
                Color randomValues = new Color((byte)random.Next(255), (byte)random.Next(255),
                                               (byte)random.Next(255), (byte)random.Next(255));

                for (int i = 0; i < 4; i++)
                {
                    particles[firstFreeParticle * 4 + i].Position = position;
                    particles[firstFreeParticle * 4 + i].Velocity = velocity;
                    particles[firstFreeParticle * 4 + i].Random = randomValues;
                    particles[firstFreeParticle * 4 + i].Time = currentTime;
                }

                firstFreeParticle = nextFreeParticle;
            }
        }
    }
}
