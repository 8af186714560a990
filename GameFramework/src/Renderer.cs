/*
 * Draws the game's geometry through XNA effects and keeps the camera state those draws depend on.
 * LoadGraphicsContent must run first: it loads the two shared effects and builds a unit cube and a
 * flat quad whose index buffers repeat their pattern for up to maxInstances copies. Each frame,
 * SetPerFrameDefaults resets device states, the draw-call counter and lighting parameters, and
 * UpdateTransform builds view, projection, the frustum and the shared ViewProj before anything is
 * drawn. Single draws set World and draw at once, while the Fast* methods collect transforms in a
 * shared array under one counter and flush them in a single draw call when the batch fills or a
 * matching Kick method is called.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;


namespace GameFramework

{

    /// <summary>
    /// The draw methods add to DIPCallCount through GameFrame.GameRenderer rather than through
    /// this, so the counts land on that instance.
    /// </summary>
    public class Renderer
    {
        //Maximum instances allowed in an instance batch
        const int maxInstances = 58;
        //Maximum instances allowed when using instance parameters
        const int maxInstancesWithParams = 44;

        //ViewProj matrix
        public Matrix viewproj = Matrix.Identity;

        //Effects for doing basic (Unlit) and lit rendering
        public Effect BasicLit;
        /// <summary>
        /// Both effects are assigned in LoadGraphicsContent, and SetPerFrameDefaults and
        /// SetShaderViewProjs dereference them, so those calls need it to have run first.
        /// </summary>
        public Effect Basic;

        //Vertex Buffers declerations for cube
        VertexDeclaration cubeVertexDeclaration;
        /// <summary>
        /// These declarations are assigned in LoadGraphicsContent and assigned again in
        /// SetPerFrameDefaults if they are still null.
        /// </summary>
        VertexDeclaration VertPosColTexDec;
        VertexDeclaration VertPosTexDec;
        VertexDeclaration VertPosNormTexDec;
        /// <summary>
        /// Holds 24 vertices, four per face, so each face carries its own normal and UVs instead of
        /// sharing the 8 corners.
        /// </summary>
        VertexPositionNormalTexture[] cubeVertices;
        /// <summary>
        /// Holds the four vertices of a 2×2 quad in the z = 0 plane, which the sprite draws use.
        /// </summary>
        VertexPositionNormalTexture[] squishedcubeVertices;
        /// <summary>
        /// Holds a single copy of the cube's 24 vertices. indexBuffer reaches indices beyond 23 by
        /// adding offsets of 24 per copy.
        /// </summary>
        VertexBuffer vertexBuffer;
        VertexBuffer squishedvertexBuffer;
        /// <summary>
        /// Holds maxInstances copies of the cube's 36 indices, with copy i offset by 24·i.
        /// </summary>
        ushort[] cubeIndices;
        /// <summary>
        /// Holds maxInstances copies of the quad's 6 indices, with copy i offset by 4·i.
        /// </summary>
        ushort[] squishedcubeIndices;
        IndexBuffer indexBuffer;
        IndexBuffer squishedindexBuffer;

        //ViewFrustum Stuff
        public BoundingFrustum ViewFrustum = new BoundingFrustum(Matrix.Identity);
        /// <summary>
        /// SetViewFrustum fills this in the order Top, Bottom, Left, Right, Near, Far, and
        /// EdgePosition walks it in that order.
        /// </summary>
        public Plane[] ViewFrustumPlanes = new Plane[6];
        /// <summary>
        /// Holds the eight frustum corners as returned by BoundingFrustum.GetCorners. They are
        /// refreshed together with the planes.
        /// </summary>
        public Vector3[] ViewFrustumCorners = new Vector3[8];

        //General Lighting Values
        public float brightness = 1.5f;
        /// <summary>
        /// SetPerFrameDefaults normalizes this in place each frame. Because W is 0, normalizing the
        /// Vector4 gives the same direction as normalizing XYZ, so the default (1, 1, -3) becomes
        /// about (0.302, 0.302, -0.905).
        /// </summary>
        public Vector4 LightDir = new Vector4(1.0f, 1.0f, -3.0f, 0.0f);
        /// <summary>
        /// Holds a copy of LightDir's XYZ that SetPerFrameDefaults writes after normalizing, so
        /// values assigned here directly are overwritten on the next frame.
        /// </summary>
        public Vector3 LightDir3 = new Vector3(1.0f, 1.0f, -3.0f);

        //Contains transforms used by instanced rendering
        Matrix[] InstanceMats = new Matrix[maxInstances];

        //Used when using instance parameters
        Matrix[] InstanceMatsParams = new Matrix[maxInstancesWithParams];

        //Used incase we need instance parameters
        Vector4[] InstanceParams = new Vector4[maxInstancesWithParams];

        //Some common Rasterizer states
        public RasterizerState NoCullRS = new RasterizerState();
        /// <summary>
        /// These state objects are configured only in InitializeCube, so they keep default settings
        /// until LoadGraphicsContent has run.
        /// </summary>
        public RasterizerState CWCullRS = new RasterizerState();
        public RasterizerState WireFrameRS = new RasterizerState();
        public BlendState AdditiveBS = new BlendState();
        public RasterizerState ScissoringRS = new RasterizerState();
        public BlendState SSAO_MulBS = new BlendState();
        public DepthStencilState ReadOnlyZ = new DepthStencilState();

        //Number of draw calls per-frame, for profiling
        public int DIPCallCount;
        
        /// <summary>
        /// Sets the gray level of ambient light. SetPerFrameDefaults expands it to (v, v, v, 1) for
        /// AmbientColor, so 0.3 gives 30% gray.
        /// </summary>
        public float AmbientColVal = 0.3f;

        /// <summary>
        /// Passed unchanged to BasicLit's Light1Color every frame.
        /// </summary>
        public Vector4 LightCol = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

        /// <summary>
        /// Vertical field of view in radians for every projection built in UpdateTransform; 0.88 is
        /// about 50.4 degrees.
        /// </summary>
        public float ProjAng = 0.88f;
        /// <summary>
        /// Near and far planes for the same projections. CreatePerspectiveFieldOfView requires
        /// NearClip above zero and below FarClip.
        /// </summary>
        public float NearClip = 0.1f;
        public float FarClip = 2400f;

        /// <summary>
        /// Recomputed in UpdateTransform as the inverse of view. That makes it the camera's world
        /// transform, so its Translation is the camera position.
        /// </summary>
        public Matrix InvView;

        //Viewbuffer
        public Matrix view;

        //Projection buffer
        public Matrix projection;

        //For calculating where shadows cast by lightdir hit the ground, a little hacky as it assumes a flat plane.
        public Matrix CurrentShadProjMat()
        {
            // With row vectors, a point (x, y, z) maps to x + z·M31 and y + z·M32 at a fixed
            // height of 0.01, so higher points shift further along the light's ground direction.
            Matrix retmat = Matrix.Identity;
            // With the normalized default light, yz ≈ 0.426 / 0.905 ≈ 0.471, giving M31 = M32 ≈
            // -0.142, so a point at z = 10 lands about 1.42 units back in both x and y. Before
            // SetPerFrameDefaults has normalized LightDir, the raw (1, 1, -3) gives ≈ -0.471
            // instead. LightDir.Z must be nonzero, because this divides by its absolute value.
            float yz = ((float)Math.Sqrt(LightDir.X * LightDir.X + LightDir.Y * LightDir.Y)) / Math.Abs(LightDir.Z);
            // Zeroing M33 and setting M43 to 0.01 replace every z with 0.01, which flattens the
            // shape just above the ground.
            retmat.M33 = 0.0f;
            retmat.M31 = -LightDir.X * yz;
            retmat.M32 = -LightDir.Y * yz;
            retmat.M43 = 0.01f;
            return retmat;
        }

        //Color of un-shadowed shadows
        public Color CurrentShadowColour()
        {
            // brightness is clamped to 0..1 by Color, so the default 1.5 gives full white.
            return new Color(brightness, brightness, brightness, brightness);
        }

        //Color of completely shadowed shadows
        public Color CurrentFullShadowColour()
        {
            // Built from the same brightness as CurrentShadowColour, so both methods return the
            // same color.
            return new Color(brightness, brightness, brightness, brightness);
        }

        

        /// <summary>
        /// Call once per frame, after LoadGraphicsContent and before drawing. It needs BasicLit to
        /// be loaded, and it resets DIPCallCount, so the count reflects only draws made after this
        /// call.
        /// </summary>
        public void SetPerFrameDefaults()
        {
            // Each declaration is assigned only while it is still null, so later frames leave it
            // as it is.
            if (cubeVertexDeclaration == null)
            {
                cubeVertexDeclaration = VertexPositionNormalTexture.VertexDeclaration;
            }
            if (VertPosColTexDec == null)
            {
                VertPosColTexDec = VertexPositionColorTexture.VertexDeclaration;
            }
            if (VertPosTexDec == null)
            {
                VertPosTexDec = VertexPositionTexture.VertexDeclaration;
            }

            if (VertPosNormTexDec == null)
            {
                VertPosNormTexDec = VertexPositionNormalTexture.VertexDeclaration;
            }

            DIPCallCount = 0;

            Vector4 AmbientCol = new Vector4(AmbientColVal, AmbientColVal, AmbientColVal, 1.0f);
            // Resets the device to counter-clockwise culling, alpha blending and default depth,
            // which undoes any state such as WireFrameRS or ReadOnlyZ left set by the previous
            // frame.
            GameFrame.graphics.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            //Set Our shared paramters for lit shaders
            LightDir.Normalize();
            // LightDir3 is copied after the normalization above, so it holds the normalized
            // direction.
            LightDir3.X = LightDir.X;
            LightDir3.Y = LightDir.Y;
            LightDir3.Z = LightDir.Z;
            // Lighting parameters go only to BasicLit; Basic gets none here.
            BasicLit.Parameters["Light1Direction"].SetValue(LightDir);
            BasicLit.Parameters["Light1Color"].SetValue(LightCol);
            BasicLit.Parameters["AmbientColor"].SetValue(AmbientCol);
        }

        /// <summary>
        /// Must run once the graphics device exists and before SetPerFrameDefaults or
        /// UpdateTransform, since it loads both effects and, through InitializeCube, creates the
        /// device buffers and render states.
        /// </summary>
        public void LoadGraphicsContent()
        {
            VertPosColTexDec = VertexPositionColorTexture.VertexDeclaration;
            VertPosTexDec = VertexPositionTexture.VertexDeclaration;
            VertPosNormTexDec = VertexPositionNormalTexture.VertexDeclaration;
            BasicLit = GameFrame.content.Load<Effect>("Shaders/BasicLit");
            Basic = GameFrame.content.Load<Effect>("Shaders/Basic");
            InitializeCube();
        }

        /// <summary>
        /// Does nothing; all setup happens in LoadGraphicsContent.
        /// </summary>
        public void Initialize()
        {
        }


        //Set ViewProj in both basic shaders
        void SetShaderViewProjs()
        {
            // Expects viewproj and view to be current already, which UpdateTransform ensures by
            // calling SetViewFrustum first. TexMat and TintColor are reset to identity and white
            // here, which clears values left on these two effects by the tinted RenderSprite
            // overload.
            BasicLit.Parameters["ViewProj"].SetValue(viewproj);
            BasicLit.Parameters["TexMat"].SetValue(Matrix.Identity);
            BasicLit.Parameters["View"].SetValue(view);
            BasicLit.Parameters["TintColor"].SetValue(Color.White.ToVector4());


            Basic.Parameters["ViewProj"].SetValue(viewproj);
            Basic.Parameters["TintColor"].SetValue(Color.White.ToVector4());
            Basic.Parameters["TexMat"].SetValue(Matrix.Identity);
        }
        /// <summary>
        /// Selects which part of the scaled render area UpdateTransform uses: the whole area, a
        /// left or right half, or a top or bottom half.
        /// </summary>
        public enum eViewPortWindow
        {
            eFullScreen = 0,
            eVerticalSplit_Left = 1,
            eVerticalSplit_Right = 2,
            eHorizontalSplit_Top = 3,
            eHorizontalSplit_Bottom = 4,
        }

        //Setup Viewbuffer and Projection buffer justfor fullscreen, or different sizes if split screen is used
        public void UpdateTransform(eViewPortWindow Window, bool UpdateViewPort)
        {
            // CreateLookAt needs a nonzero direction from position to target. When the two
            // coincide, the camera is moved one unit up in Z, and that change stays in the camera.
            if (GameFrame.GameCamera.mPos == GameFrame.GameCamera.mTarget)
            {
                GameFrame.GameCamera.mPos.Z += 1.0f;
            }

            view = Matrix.CreateLookAt(GameFrame.GameCamera.mPos,
                                        GameFrame.GameCamera.mTarget,
                                        GameFrame.GameCamera.mUp);

            // Each case sets the viewport only when UpdateViewPort is true, but it always rebuilds
            // the projection with its region's aspect ratio. For a 1280×720 render size, full
            // screen gives 1280/720 ≈ 1.78, a vertical half gives 640/720 ≈ 0.89, and a horizontal
            // half gives 1280/360 ≈ 3.56.
            switch (Window)
            {
                case eViewPortWindow.eFullScreen:
                    {
                        if (UpdateViewPort)
                        {
                            GameFrame.graphics.GraphicsDevice.Viewport = new Viewport(0, 0, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth(), (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight());
                        }
                        projection = Matrix.CreatePerspectiveFieldOfView(ProjAng, GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight(), NearClip, FarClip);
                    }
                    break;
                case eViewPortWindow.eVerticalSplit_Left:
                    {
                        if (UpdateViewPort)
                        {
                            GameFrame.graphics.GraphicsDevice.Viewport = new Viewport(0, 0, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / 2, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight());
                        }
                        projection = Matrix.CreatePerspectiveFieldOfView(ProjAng, GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() * 0.5f / GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight(), NearClip, FarClip);
                    }
                    break;
                case eViewPortWindow.eVerticalSplit_Right:
                    {
                        if (UpdateViewPort)
                        {
                            // The right half starts at width/2. The width is cast to int before
                            // halving, so a width of 1281 gives both halves a width of 640,
                            // starting at 0 and at 640.
                            GameFrame.graphics.GraphicsDevice.Viewport = new Viewport((int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / 2, 0, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / 2, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight());
                        }
                        projection = Matrix.CreatePerspectiveFieldOfView(ProjAng, GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() * 0.5f / GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight(), NearClip, FarClip);
                    }
                    break;

                case eViewPortWindow.eHorizontalSplit_Top:
                    {
                        if (UpdateViewPort)
                        {
                            GameFrame.graphics.GraphicsDevice.Viewport = new Viewport(0, 0, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth(), (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight() / 2);
                        }
                        projection = Matrix.CreatePerspectiveFieldOfView(ProjAng, GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / (GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight() * 0.5f), NearClip, FarClip);
                    }
                    break;
                case eViewPortWindow.eHorizontalSplit_Bottom:
                    {
                        if (UpdateViewPort)
                        {
                            // The bottom half starts at height/2, for example at y = 360 for a
                            // render height of 720.
                            GameFrame.graphics.GraphicsDevice.Viewport = new Viewport(0, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight() / 2, (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth(), (int)GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight() / 2);
                        }
                        projection = Matrix.CreatePerspectiveFieldOfView(ProjAng, GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / (GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight() * 0.5f), NearClip, FarClip);
                    }
                    break;

            }

            // InvView is recomputed after view so that it matches the current camera.
            Matrix.Invert(ref view, out InvView);


            // SetViewFrustum must run before SetShaderViewProjs, because it produces the viewproj
            // that the effects receive.
            SetViewFrustum(ref view, ref projection);

            SetShaderViewProjs();
        }

        /// <summary>
        /// Takes any view and projection, not only this class's fields, and overwrites ViewFrustum,
        /// its planes and corners, and viewproj. The effects receive the new viewproj when
        /// SetShaderViewProjs runs, which UpdateTransform does right after this.
        /// </summary>
        public void SetViewFrustum(ref Matrix view, ref Matrix projection)
        {
            Matrix ViewProjection;

            // XNA uses row vectors, so view × projection applies view first and projection second.
            Matrix.Multiply(ref view, ref projection, out ViewProjection);

            // Setting Matrix recomputes the frustum's planes and corners from the combined matrix.
            ViewFrustum.Matrix = ViewProjection;
            ViewFrustum.GetCorners(ViewFrustumCorners);
            ViewFrustumPlanes[0] = ViewFrustum.Top;
            ViewFrustumPlanes[1] = ViewFrustum.Bottom;
            ViewFrustumPlanes[2] = ViewFrustum.Left;
            ViewFrustumPlanes[3] = ViewFrustum.Right;
            ViewFrustumPlanes[4] = ViewFrustum.Near;
            ViewFrustumPlanes[5] = ViewFrustum.Far;

            viewproj = ViewProjection;
        }

        //Check if a box is in the view frustrum
        public bool BoxIntersects(ref BoundingBox Box)
        {
            // Returns true for a box that touches the frustum or lies partly inside it, not only
            // for one that is fully inside. The box is passed by ref but is not modified.
            return (Box.Intersects(ViewFrustum));
        }

        //Check if a sphere is in the view frustrum
        public bool SphereIntersects(ref BoundingSphere Sphere)
        {
            // Like BoxIntersects, this returns true for partial overlap as well as for a sphere
            // fully inside.
            return (ViewFrustum.Intersects(Sphere));
        }

        //Check where a ray intersects with the view frustrum
        public float EdgePosition(Ray TargRay)
        {
            // Returns the ray parameter at which the ray first lies inside the frustum. The result
            // is 0 when the origin is already inside, a positive value in units of the direction's
            // length when the ray enters later, and -1 when it never enters.
            float? rayDistance = -1.0f;
            // The ray is clipped against each plane (normals face outward): it enters where it
            // crosses an inward-facing plane last and leaves where it crosses an outward one first.
            float Enter = 0.0f, Leave = float.MaxValue;
            foreach (Plane P in ViewFrustumPlanes)
            {
                // Facing < 0 means the ray moves toward the inside of the plane, and -Dist /
                // Facing is where it crosses. For example, an origin 5 units outside a unit-normal
                // plane (Dist = 5) moving straight in (Facing = -1) crosses at t = 5.
                float Facing = Vector3.Dot(P.Normal, TargRay.Direction), Dist = P.DotCoordinate(TargRay.Position);
                // A ray parallel to a plane either stays inside it, which leaves the limits
                // unchanged, or stays outside it. The outside case forces Leave below Enter, so
                // the method returns -1.
                if (Facing == 0.0f) { if (Dist > 0.0f) Leave = -1.0f; }
                else if (Facing < 0.0f) Enter = Math.Max(Enter, -Dist / Facing);
                else Leave = Math.Min(Leave, -Dist / Facing);
            }
            // Enter starts at 0, so an entry point behind the origin is clamped to the origin.
            rayDistance = (Enter <= Leave) ? Enter : (float?)null;
            if (!rayDistance.HasValue)
            {
                return -1.0f;
            }		

            return (float)rayDistance;
        }


        //Render user data with vertexlayout passed in
        public void RenderUserPrims(Matrix Transform, Texture2D Tex, PrimitiveType PrimType, VertexPositionColorTexture[] VertData, int numprims, Effect effect)
        {
            // numprims counts primitives, not vertices: 10 triangles in a TriangleList need 30
            // vertices, and 10 lines in a LineList need 20.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["World"].SetValue(Transform);
            // Draws the array from vertex 0 once for each pass of the current technique.
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawUserPrimitives(PrimType, VertData, 0, numprims);
            }
        }

        //Render user data with vertexlayout passed in
        public void RenderUserPrims(Matrix Transform, Texture2D Tex, PrimitiveType PrimType, VertexPositionTexture[] VertData, int numprims, Effect effect)
        {
            // Performs the same steps as the overload above, for VertexPositionTexture data.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["World"].SetValue(Transform);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawUserPrimitives(PrimType, VertData, 0, numprims);
            }
        }

        //Render user data with vertexlayout passed in
        public void RenderUserPrims(Matrix Transform, Texture2D Tex, PrimitiveType PrimType, VertexPositionNormalTexture[] VertData, int numprims, Effect effect)
        {
            // Performs the same steps as the overloads above, for VertexPositionNormalTexture
            // data.
            effect.Parameters["UserTexture"].SetValue(Tex);

            effect.Parameters["World"].SetValue(Transform);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawUserPrimitives(PrimType, VertData, 0, numprims);
            }

        }

        /// <summary>
        /// Draws every part of every mesh with the given effect instead of the model's own effects,
        /// and takes only each part's texture from those effects.
        /// </summary>
        public void RenderModel(ref Matrix Transform, Model Mod, Effect effect)
        {
            effect.Parameters["World"].SetValue(Transform);
            foreach (ModelMesh mesh in Mod.Meshes)
            {
                // Binds the first part's index buffer for every part of the mesh, so the parts
                // must share it; part.StartIndex then selects each part's range.
                GameFrame.graphics.GraphicsDevice.Indices = mesh.MeshParts[0].IndexBuffer;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    // Each pass is applied before the per-part texture is written to Textures[0],
                    // so the texture goes straight to the device sampler after Apply.
                    pass.Apply();
                    foreach (ModelMeshPart part in mesh.MeshParts)
                    {
                        GameFrame.graphics.GraphicsDevice.SetVertexBuffer(part.VertexBuffer);
                        // part.Effect must be a BasicEffect, or the cast throws an
                        // InvalidCastException.
                        BasicEffect BE = (BasicEffect)part.Effect;
                        GameFrame.graphics.GraphicsDevice.Textures[0] = BE.Texture;
                        // Counts one draw per part per pass, so a mesh of 3 parts drawn with a
                        // 2-pass technique adds 6.
                        GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                        GameFrame.GameRenderer.DIPCallCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same loop as RenderModel, except that a non-null Tex replaces every part's
        /// texture. With null, each part's BasicEffect texture is used.
        /// </summary>
        public void RenderModelOverrideTex(ref Matrix Transform, Model Mod, Effect effect, Texture2D Tex)
        {
            effect.Parameters["World"].SetValue(Transform);
            foreach (ModelMesh mesh in Mod.Meshes)
            {
                GameFrame.graphics.GraphicsDevice.Indices = mesh.MeshParts[0].IndexBuffer;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    foreach (ModelMeshPart part in mesh.MeshParts)
                    {
                        GameFrame.graphics.GraphicsDevice.SetVertexBuffer(part.VertexBuffer);
                        if (Tex == null)
                        {
                            BasicEffect BE = (BasicEffect)part.Effect;
                            GameFrame.graphics.GraphicsDevice.Textures[0] = BE.Texture;
                        }
                        else
                        {
                            GameFrame.graphics.GraphicsDevice.Textures[0] = Tex;
                        }
                        GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                        GameFrame.GameRenderer.DIPCallCount++;
                    }
                }
            }
        }

        //Draw a Cube
        public void RenderCube(ref Matrix Transform, Texture2D Tex, Effect effect)
        {
            // Draws one cube: its 24 vertices and 12 triangles (6 faces × 2), which use only the
            // first 36 entries of the replicated index buffer.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["World"].SetValue(Transform);

            GameFrame.graphics.GraphicsDevice.Indices = indexBuffer;
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(vertexBuffer);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                    0, 0, cubeVertices.Length, 0, 12);
                GameFrame.GameRenderer.DIPCallCount++;
            }
        }

        //Set that we are going to render a batch of instances
        public void SetForInstancing(Texture2D Tex, Effect effect, int NumVerts, IndexBuffer IBuffer, VertexDeclaration VDec, int NumPrims, ModelMesh Mesh)
        {
            // Prepares a batch for FastRenderInstance and KickFastInstances. NumVerts and NumPrims
            // describe one instance and are stored for the kick, which multiplies them by the
            // batch size. IBuffer therefore needs indices for NumPrims × maxInstances triangles,
            // and only the first mesh part's vertex buffer is bound.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["VertexCount"].SetValue(NumVerts);
            GameFrame.graphics.GraphicsDevice.Indices = IBuffer;


            InstanceNumVerts = NumVerts;
            InstancePrimCount = NumPrims;
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(Mesh.MeshParts[0].VertexBuffer);
        }

        public void SetForFastSkinning(Effect effect, int NumVerts)
        {
            // Sets only VertexCount and leaves textures and buffers as the caller bound them.
            effect.Parameters["VertexCount"].SetValue(NumVerts);
        }

        //Set that we are going to render a batch of sprite instances
        public void SetForFastSprite(Texture2D Tex, ref Matrix TextureMatrix, Effect effect, int NumVerts)
        {
            // Binds the quad buffers that KickFastSprites and KickFastSpritesWithParams draw from,
            // so it must come before a sprite batch. The quad itself has 4 vertices.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["TexMat"].SetValue(TextureMatrix);
            effect.Parameters["VertexCount"].SetValue(NumVerts);


            GameFrame.graphics.GraphicsDevice.Indices = squishedindexBuffer;
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(squishedvertexBuffer);
        }

        //Set that we are going to render a batch of instances
        public void SetForFastCube(Texture2D Tex, Effect effect)
        {
            // Sets VertexCount to 24, the vertex count of one cube, and binds the replicated cube
            // buffers that KickFastCubes draws from.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["VertexCount"].SetValue(cubeVertices.Length);
            GameFrame.graphics.GraphicsDevice.Indices = indexBuffer;
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(vertexBuffer);
        }
        /// <summary>
        /// Counts the transforms waiting in the current batch and is shared by every Fast* deposit
        /// and Kick method. Only one batch kind can be open at a time, so each batch must be
        /// flushed with its own Kick method before another kind starts.
        /// </summary>
        int CurInstanceMatIndex = 0;
        /// <summary>
        /// Per-instance vertex and triangle counts, stored by SetForInstancing for
        /// KickFastInstances.
        /// </summary>
        int InstanceNumVerts;
        int InstancePrimCount;

        /// <summary>
        /// Stores the transform and flushes automatically once maxInstances (58) are waiting. A
        /// partial last batch stays queued until KickFastInstances is called, so callers must kick
        /// after their last deposit.
        /// </summary>
        public void FastRenderInstance(ref Matrix Transform, Effect effect)
        {
            InstanceMats[CurInstanceMatIndex++] = Transform;

     
    
            if (CurInstanceMatIndex == maxInstances)
            {
                KickFastInstances(effect);
            }
        }

        //Deposit an Item to render in the batch
        public void FastRenderCube(ref Matrix Transform, Effect effect)
        {
            // Works like FastRenderInstance but flushes through KickFastCubes.
            InstanceMats[CurInstanceMatIndex++] = Transform;

            if (CurInstanceMatIndex == maxInstances)
            {
                KickFastCubes(effect);
            }
        }

        /// <summary>
        /// Draws all queued instances in one call per pass. The whole 58-matrix array is uploaded
        /// even when fewer are queued, and the draw range limits which ones are used. For example,
        /// 10 instances of a 24-vertex, 12-triangle mesh draw 240 vertices and 120 triangles.
        /// </summary>
        public void KickFastInstances(Effect effect)
        {
            // An empty batch draws nothing and leaves the effect's parameters untouched.
            if (CurInstanceMatIndex == 0)
            {
                return;
            }

            effect.Parameters["InstanceTransforms"].SetValue(InstanceMats);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
              
                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, InstanceNumVerts * CurInstanceMatIndex, 0, InstancePrimCount * CurInstanceMatIndex);
                GameFrame.GameRenderer.DIPCallCount++;
            }
            // The counter is reset only after all passes, because every pass redraws the same
            // batch.
            CurInstanceMatIndex = 0;
        }


        /// <summary>
        /// A full batch of 58 cubes draws 1392 vertices and 696 triangles, which uses all 2088
        /// entries of the cube index buffer.
        /// </summary>
        public void KickFastCubes(Effect effect)
        {
            if (CurInstanceMatIndex == 0)
            {
                return;
            }

            effect.Parameters["InstanceTransforms"].SetValue(InstanceMats);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, cubeVertices.Length * CurInstanceMatIndex, 0, 12 * CurInstanceMatIndex);
                GameFrame.GameRenderer.DIPCallCount++;
            }
            CurInstanceMatIndex = 0;
        }

        //Kick a batch of sprites with instance parameters
        public void KickFastSpritesWithParams(Effect effect)
        {
            // Uploads the 44-entry transform and parameter arrays. Each sprite is 4 vertices and 2
            // triangles, so 44 sprites draw 176 vertices and 88 triangles from the quad index
            // buffer, which has room for 58.
            if (CurInstanceMatIndex == 0)
            {
                return;
            }

            effect.Parameters["InstanceTransforms"].SetValue(InstanceMatsParams);
            effect.Parameters["InstanceParams"].SetValue(InstanceParams);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, CurInstanceMatIndex * 4, 0, 2 * CurInstanceMatIndex);
                GameFrame.GameRenderer.DIPCallCount++;
            }
            CurInstanceMatIndex = 0;
        }

        //Kick a batch of sprites
        public void KickFastSprites(Effect effect)
        {
            // Works like the kick with parameters but reads the 58-entry InstanceMats, so a full
            // batch of 58 sprites uses all 348 quad indices.
            if (CurInstanceMatIndex == 0)
            {
                return;
            }

            effect.Parameters["InstanceTransforms"].SetValue(InstanceMats);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, CurInstanceMatIndex * 4, 0, 2 * CurInstanceMatIndex);
                GameFrame.GameRenderer.DIPCallCount++;
            }
            CurInstanceMatIndex = 0;
        }

        //Deposit Sprite to be rendered later with instance parameters
        public void FastRenderSpriteWithParams(ref Matrix Transform, Effect effect, ref Vector4 ParmVec)
        {
            // The parameter is written at the current index before the increment on the next line,
            // so InstanceParams[i] and InstanceMatsParams[i] describe the same sprite.
            InstanceParams[CurInstanceMatIndex] = ParmVec;
            InstanceMatsParams[CurInstanceMatIndex++] = Transform;


            // Flushes at 44, the smaller capacity of the parameter arrays.
            if (CurInstanceMatIndex == maxInstancesWithParams)
            {
                KickFastSpritesWithParams(effect);
            }
        }

        //Deposit Sprite to be rendered later
        public void FastRenderSprite(ref Matrix Transform, Effect effect)
        {
            // Deposits into InstanceMats and flushes at 58 through KickFastSprites.
            InstanceMats[CurInstanceMatIndex++] = Transform;

            if (CurInstanceMatIndex == maxInstances)
            {
                KickFastSprites(effect);
            }
        }

        //Render a sprite
        public void RenderSprite(ref Matrix Transform, Texture2D Tex, Effect effect)
        {
            // Draws the flat quad once, as 4 vertices and 2 triangles from the first 6 quad
            // indices. TexMat and TintColor keep whatever values the effect last held.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["World"].SetValue(Transform);
            GameFrame.graphics.GraphicsDevice.Indices = squishedindexBuffer;
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(squishedvertexBuffer);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, squishedcubeVertices.Length, 0, 2);
                GameFrame.GameRenderer.DIPCallCount++;
            }
                
        }

        //Render a sprite with a tint color and texture matrix.
        public void RenderSprite(ref Matrix Transform, Texture2D Tex, Effect effect, ref Matrix TexMat, ref Color Col)
        {
            // TexMat and TintColor stay set on the effect after the draw. Later draws with the
            // same effect inherit them until SetShaderViewProjs resets them on Basic and BasicLit.
            effect.Parameters["UserTexture"].SetValue(Tex);
            effect.Parameters["World"].SetValue(Transform);
            effect.Parameters["TexMat"].SetValue(TexMat);
            effect.Parameters["TintColor"].SetValue(Col.ToVector4());
            GameFrame.graphics.GraphicsDevice.Indices = squishedindexBuffer;
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(squishedvertexBuffer);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, squishedcubeVertices.Length, 0, 2);
                GameFrame.GameRenderer.DIPCallCount++;
            }
        }

        /// <summary>
        /// Runs from LoadGraphicsContent. It configures the shared render states, builds the cube
        /// and quad geometry, and uploads that geometry into device buffers.
        /// </summary>
        void InitializeCube()
        {
            // Wireframe draws without culling, so back-facing triangles are drawn as well.
            WireFrameRS.FillMode = FillMode.WireFrame;
            WireFrameRS.CullMode = CullMode.None;


            NoCullRS.CullMode = CullMode.None;

            CWCullRS.CullMode = CullMode.CullClockwiseFace;

            ReadOnlyZ.DepthBufferWriteEnable = false;

            // The final color is source + destination × (1 − BlendFactor).
            SSAO_MulBS.ColorDestinationBlend = Blend.InverseBlendFactor;
            SSAO_MulBS.ColorSourceBlend = Blend.One;
            SSAO_MulBS.ColorBlendFunction = BlendFunction.Add;

            ScissoringRS.ScissorTestEnable = true;

            // Alpha becomes source × factor + destination × (1 − factor). Color becomes source ×
            // (1 − source) + destination × (1 − source) per channel, so a source of 0.2 over a
            // destination of 0.5 gives 0.16 + 0.4 = 0.56.
            AdditiveBS.AlphaBlendFunction = BlendFunction.Add;
            AdditiveBS.AlphaDestinationBlend = Blend.InverseBlendFactor;
            AdditiveBS.AlphaSourceBlend = Blend.BlendFactor;
            AdditiveBS.BlendFactor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
            AdditiveBS.ColorDestinationBlend = Blend.InverseSourceColor;
            AdditiveBS.ColorSourceBlend = Blend.InverseSourceColor;


            //Re-used VertextDeclarations
            cubeVertexDeclaration = VertexPositionNormalTexture.VertexDeclaration;

            //Cube Vertexs
            cubeVertices = new VertexPositionNormalTexture[24];
            
            // Sprites reuse this 2×2 quad in both single and batched draws.
            squishedcubeVertices = new VertexPositionNormalTexture[4];


            //8 corners
            Vector3 topLeftFront = new Vector3(-1.0f, 1.0f, 1.0f);
            // The cube spans -1..1 on every axis, so each edge is 2 units long.
            Vector3 bottomLeftFront = new Vector3(-1.0f, -1.0f, 1.0f);
            Vector3 topRightFront = new Vector3(1.0f, 1.0f, 1.0f);
            Vector3 bottomRightFront = new Vector3(1.0f, -1.0f, 1.0f);
            Vector3 topLeftBack = new Vector3(-1.0f, 1.0f, -1.0f);
            Vector3 topRightBack = new Vector3(1.0f, 1.0f, -1.0f);
            Vector3 bottomLeftBack = new Vector3(-1.0f, -1.0f, -1.0f);
            Vector3 bottomRightBack = new Vector3(1.0f, -1.0f, -1.0f);

            //UVS
            Vector2 tex1 = new Vector2(0.0f, 0.0f);
            // UVs run from (0, 0) to (1, 1), and each face picks its four corners from UVCoords.
            Vector2 tex2 = new Vector2(1.0f, 0.0f);
            Vector2 tex3 = new Vector2(0.0f, 1.0f);
            Vector2 tex4 = new Vector2(1.0f, 1.0f);
            Vector2[] UVCoords = new Vector2[] { tex1, tex2, tex3, tex4 };

            //Normals
            Vector3 normal1 = new Vector3(0.0f, 0.0f, 1.0f);
            Vector3 normal2 = new Vector3(0.0f, 0.0f, -1.0f);
            Vector3 normal3 = new Vector3(0.0f, 1.0f, 0.0f);
            Vector3 normal4 = new Vector3(0.0f, -1.0f, 0.0f);
            Vector3 normal5 = new Vector3(1.0f, 0.0f, 0.0f);
            Vector3 normal6 = new Vector3(-1.0f, 0.0f, 0.0f);

            // The normals are ordered +Z, -Z, +Y, -Y, +X, -X.
            Vector3[] normalCoords = new Vector3[] { normal1, normal2, normal3, normal4, normal5, normal6 };

            //6 Quads * 4 Vertexes per quad
            cubeVertices[0] = new VertexPositionNormalTexture(topLeftFront, normalCoords[0], UVCoords[2]);
            // Faces by vertex range: 0–3 at z = +1, 4–7 at z = -1, 8–11 at y = +1, 12–15 at y =
            // -1, 16–19 at x = -1 and 20–23 at x = +1. Each face's vertices carry that face's
            // outward normal.
            cubeVertices[1] = new VertexPositionNormalTexture(bottomLeftFront, normalCoords[0], UVCoords[0]);
            cubeVertices[2] = new VertexPositionNormalTexture(topRightFront, normalCoords[0], UVCoords[3]);
            cubeVertices[3] = new VertexPositionNormalTexture(bottomRightFront, normalCoords[0], UVCoords[1]);

            cubeVertices[4] = new VertexPositionNormalTexture(topLeftBack, normalCoords[1], UVCoords[0]);
            cubeVertices[5] = new VertexPositionNormalTexture(topRightBack, normalCoords[1], UVCoords[1]);
            cubeVertices[6] = new VertexPositionNormalTexture(bottomLeftBack, normalCoords[1], UVCoords[2]);
            cubeVertices[7] = new VertexPositionNormalTexture(bottomRightBack, normalCoords[1], UVCoords[3]);

            cubeVertices[8] = new VertexPositionNormalTexture(topLeftFront, normalCoords[2], UVCoords[2]);
            cubeVertices[9] = new VertexPositionNormalTexture(topRightBack, normalCoords[2], UVCoords[1]);
            cubeVertices[10] = new VertexPositionNormalTexture(topLeftBack, normalCoords[2], UVCoords[0]);
            cubeVertices[11] = new VertexPositionNormalTexture(topRightFront, normalCoords[2], UVCoords[3]);

            cubeVertices[12] = new VertexPositionNormalTexture(bottomLeftFront, normalCoords[3], UVCoords[2]);
            cubeVertices[13] = new VertexPositionNormalTexture(bottomLeftBack, normalCoords[3], UVCoords[0]);
            cubeVertices[14] = new VertexPositionNormalTexture(bottomRightBack, normalCoords[3], UVCoords[1]);
            cubeVertices[15] = new VertexPositionNormalTexture(bottomRightFront, normalCoords[3], UVCoords[3]);

            cubeVertices[16] = new VertexPositionNormalTexture(topLeftFront, normalCoords[5], UVCoords[3]);
            cubeVertices[17] = new VertexPositionNormalTexture(bottomLeftBack, normalCoords[5], UVCoords[0]);
            cubeVertices[18] = new VertexPositionNormalTexture(bottomLeftFront, normalCoords[5], UVCoords[2]);
            cubeVertices[19] = new VertexPositionNormalTexture(topLeftBack, normalCoords[5], UVCoords[1]);

            cubeVertices[20] = new VertexPositionNormalTexture(topRightFront, normalCoords[4], UVCoords[3]);
            cubeVertices[21] = new VertexPositionNormalTexture(bottomRightFront, normalCoords[4], UVCoords[2]);
            cubeVertices[22] = new VertexPositionNormalTexture(bottomRightBack, normalCoords[4], UVCoords[0]);
            cubeVertices[23] = new VertexPositionNormalTexture(topRightBack, normalCoords[4], UVCoords[1]);


            //Flatten the corners onto the z = 0 plane for the sprite quad
            topLeftFront.Z = -0.0f;
            // Vector3 is a struct, so the cube vertices above already hold copies and keep their
            // ±1 depth; only the quad below sees z = 0.
            bottomLeftFront.Z = -0.0f;
            topRightFront.Z = -0.0f;
            bottomRightFront.Z = -0.0f;
            topLeftBack.Z = -0.0f;
            topRightBack.Z = -0.0f;
            bottomLeftBack.Z = -0.0f;
            bottomRightBack.Z = -0.0f;


            // The quad takes the four back corners, now at z = 0, so it spans -1..1 in x and y
            // with normal (0, 0, -1).
            squishedcubeVertices[0] = new VertexPositionNormalTexture(topLeftBack, normalCoords[1], UVCoords[0]);
            squishedcubeVertices[1] = new VertexPositionNormalTexture(topRightBack, normalCoords[1], UVCoords[1]);
            squishedcubeVertices[2] = new VertexPositionNormalTexture(bottomLeftBack, normalCoords[1], UVCoords[2]);
            squishedcubeVertices[3] = new VertexPositionNormalTexture(bottomRightBack, normalCoords[1], UVCoords[3]);


            //Quad Vert
            squishedcubeIndices = new ushort[maxInstances * 6];


            //Quad
            for (int i = 0; i < maxInstances; i++)
            {
                // Quad i uses vertices 4i..4i+3 as triangles (0,1,2) and (2,1,3); for i = 1 that
                // gives 4,5,6 and 6,5,7.
                squishedcubeIndices[i * 6] = (ushort)(i * 4);
                squishedcubeIndices[i * 6 + 1] = (ushort)(1 + i * 4);
                squishedcubeIndices[i * 6 + 2] = (ushort)(2 + i * 4);
                squishedcubeIndices[i * 6 + 3] = (ushort)(2 + i * 4);
                squishedcubeIndices[i * 6 + 4] = (ushort)(1 + i * 4);
                squishedcubeIndices[i * 6 + 5] = (ushort)(3 + i * 4);
            }

            //Cube Indexes
            ushort[] oldcubeIndices = new ushort[] { 
                4,5,6,	//Top
				6,5,7,	
                16,18,17, 	//Left
				19,16,17,	
                8,10,9, //back
                8,9,11, 
                0,2,1, //Front
                1,2,3,
                12,14,13, //Bottum
                12,15,14,
                20,22,21, //right
                23,22,20 };

            //Because we want many more verts in our batches, we need to store many indexs even though they are pretty much just alias sets of the first 36 verts
            cubeIndices = new ushort[36 * maxInstances];
            // Copy i adds 24·i to every index, so index 4 becomes 52 in copy 2. The largest index,
            // 23 + 57×24 = 1391, fits in 16 bits.
            for (int i = 0; i < maxInstances; i++)
            {
                for (int j = 0; j < 36; j++)
                {
                    cubeIndices[i * 36 + j] = (ushort)(oldcubeIndices[j] + i * 24);
                }
            }

            //Create our buffers now we have the data we need
            vertexBuffer = new VertexBuffer(GameFrame.graphics.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration, cubeVertices.Length, BufferUsage.WriteOnly);
            // The vertex buffers hold one copy of each shape (24 and 4 vertices), while the index
            // buffers hold 58 copies of each index pattern.
            vertexBuffer.SetData<VertexPositionNormalTexture>(cubeVertices);
            squishedvertexBuffer = new VertexBuffer(GameFrame.graphics.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration, squishedcubeVertices.Length, BufferUsage.WriteOnly);
            squishedvertexBuffer.SetData<VertexPositionNormalTexture>(squishedcubeVertices);


            indexBuffer = new IndexBuffer(GameFrame.graphics.GraphicsDevice, IndexElementSize.SixteenBits,
                                                   cubeIndices.Length, BufferUsage.None);
            indexBuffer.SetData<ushort>(cubeIndices);

            squishedindexBuffer = new IndexBuffer(GameFrame.graphics.GraphicsDevice, IndexElementSize.SixteenBits,
                                                   squishedcubeIndices.Length, BufferUsage.None);
            squishedindexBuffer.SetData<ushort>(squishedcubeIndices);

        }

        //Draw a line list
        public void RenderLineList(List<Vector3> PtList, Color Col, Effect effect)
        {
            if (PtList.Count <= 0)
            {
                return;
            }
            // PtList holds pairs, where entries 2k and 2k+1 are the ends of line k. The count must
            // be even, since each step reads i + 1.
            VertexBuffer mLinesBuffer;	       

            VertexPositionTexture[] Verts = new VertexPositionTexture[PtList.Count];
            // A new vertex buffer is created on every call and released after the draw.
            mLinesBuffer = new VertexBuffer(GameFrame.graphics.GraphicsDevice, VertexPositionTexture.VertexDeclaration, PtList.Count, BufferUsage.WriteOnly);
            // World is set to identity, so the points are drawn as given, in world space.
            effect.Parameters["World"].SetValue(Matrix.Identity);
            
            for (int i = 0; i < PtList.Count; i += 2)
            {                
                Verts[i].TextureCoordinate = Vector2.Zero;
                Verts[i + 1].TextureCoordinate = Vector2.Zero;

                Verts[i].Position = PtList[i];
                Verts[i + 1].Position = PtList[i + 1];
            }

            mLinesBuffer.SetData<VertexPositionTexture>(Verts);
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(mLinesBuffer);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws Count / 2 lines, so 6 points draw 3 lines.
                GameFrame.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, PtList.Count / 2);
                GameFrame.GameRenderer.DIPCallCount++;
            }
            // The buffer is unbound before it is disposed, so the device holds no reference to it.
            GameFrame.graphics.GraphicsDevice.SetVertexBuffer(null);
            mLinesBuffer.Dispose();
        }	
    }
}
