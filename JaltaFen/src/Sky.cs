/*
 * Builds and draws a scrolling sky dome that follows the camera. Init fills a grid of (width+1) by
 * (height+1) vertices whose height rises as a sine bump toward the centre. It uploads the grid
 * with an index buffer of two triangles per cell, and it must run before Render. Render sets the
 * shader inputs and draws the dome scaled up around the camera with depth testing off, so the dome
 * sits behind everything. It then restores the default depth state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using GameFramework;
using Microsoft.Xna.Framework.Input;

namespace JaltaFen
{
    public class Sky
    {
        /// <summary>
        /// The grid has (128+1)^2 = 16641 vertices. With 16-bit indices, each side must stay at or
        /// below 255 so that the top index fits in 65535.
        /// </summary>
        public int SkyVertsWidth = 128;
        public int SkyVertsHeight = 128;

        public HeightMapBasic.VertexMultitextured[] mVertices;
        ushort[] indices;
        public IndexBuffer IndexBuffer;
        public VertexBuffer VertexBuff;
        public Effect SkyEffect;
        public Texture2D SkyTex;

        private Vector4 g_POSTOUV = new Vector4(0.004f, 0.004f, 0.004f, 1);
        private float g_SkyScale = 2000f;
        private Vector2 TexOffset = new Vector2();
        /// <summary>
        /// Added to the texture offset for each unit of elapsed game time.
        /// </summary>
        private float g_SkyScrollSpeed = 130f;

        public void Init()
        {
            SkyEffect = GameFrame.content.Load<Effect>("Shaders/SkyShader");
            SkyTex = GameFrame.content.Load<Texture2D>("Gfx/World/Sky");
            mVertices = new HeightMapBasic.VertexMultitextured[(SkyVertsHeight + 1) * (SkyVertsWidth + 1)];
            //set up indices
            indices = new ushort[SkyVertsHeight * SkyVertsWidth * 6];
            int iinds = 0;
            for (ushort iy = 0; iy <= SkyVertsHeight; iy++)
            {
                for (ushort ix = 0; ix <= SkyVertsWidth; ix++)
                {
                    //note: using CCW winding
                    ushort O = (ushort)((ix) + (iy * (ushort)(SkyVertsWidth + 1)));
                    ushort OxP1 = (ushort)((ix + 1) + (iy * (ushort)(SkyVertsWidth + 1)));
                    ushort IyP1 = (ushort)((ix) + ((iy + 1) * (ushort)(SkyVertsWidth + 1)));
                    ushort P1P1 = (ushort)((ix + 1) + ((iy + 1) * (ushort)(SkyVertsWidth + 1)));
                    // The last row and column are vertices but start no cell, so they add no
                    // indices.
                    if (ix == SkyVertsWidth || iy == SkyVertsHeight)
                        continue;   //no indices for last coord - not a vert as such
                    // Two triangles per cell in the winding noted above, giving six indices per
                    // cell.
                    indices[iinds++] = IyP1;
                    indices[iinds++] = OxP1;
                    indices[iinds++] = O;
                    indices[iinds++] = IyP1;
                    indices[iinds++] = P1P1;
                    indices[iinds++] = OxP1;
                }
            }
            IndexBuffer = new IndexBuffer(GameFrame.graphics.GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            IndexBuffer.SetData(indices);
            // Dropping the array lets it be collected, since the GPU copy now holds the data.
            indices = null;

            //setup verts
            for (int iy = 0; iy < SkyVertsHeight + 1; iy++)
            {
                for (int ix = 0; ix < SkyVertsWidth + 1; ix++)
                {
                    int I = ix + iy * (SkyVertsWidth + 1);
                    float hx = ((float)ix / (float)(SkyVertsWidth));
                    float hz = ((float)iy / (float)(SkyVertsHeight));
                    // The height is 0 on the edges and peaks at the centre. For example, ix = iy =
                    // 64 of 128 gives sin(pi/2)^2 = 1, halved to 0.5.
                    float hh = (float)(Math.Sin(hx * MathHelper.Pi) * Math.Sin(hz * MathHelper.Pi));
                    hh /= 2;    //rotating sky, no need to mirror

                    // Centring puts the grid in [-0.5, 0.5], so the scale in Render grows it
                    // evenly around the camera.
                    hx -= 0.5f;
                    hz -= 0.5f;

                    // The height goes in Z, and the row axis is flipped to -hz.
                    mVertices[I].Position = new HalfVector4(hx, -hz, hh, 1f);
                }
            }
            VertexBuff = new VertexBuffer(GameFrame.graphics.GraphicsDevice, HeightMapBasic.VertexMultitextured.VertexElements, mVertices.Length, BufferUsage.WriteOnly);
            VertexBuff.SetData(mVertices);



        }
        public void Render()
        {
            // Draws only in the normal camera mode or while the game is waiting to start.
            if (GameFrame.GameCamera.mMode != GameFramework.Camera.CameraMode.Normal && Game.GameMan.GameState != GameManager.eGameState.WaitingForStart)
                return;


            SkyEffect.Parameters["xTexture0"].SetValue(SkyTex);
            SkyEffect.Parameters["xView"].SetValue(GameFrame.GameRenderer.view);
            SkyEffect.Parameters["xProjection"].SetValue(GameFrame.GameRenderer.projection);
            SkyEffect.Parameters["POSTOUV"].SetValue(g_POSTOUV);
            // Depth is turned off so the dome never hides geometry; it is restored at the end of
            // Render.
            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            // A scale of 2000 makes the dome 2000 units across with a peak of 1000 units.
            Matrix WorMat = Matrix.CreateScale(g_SkyScale); 
            if (!Game.GameMan.Paused)
            {
                // While the game is paused, the offset is not updated or re-sent, so the shader
                // keeps its last value.
                TexOffset.Y += (Game.GameMan.ElapsedGameTime() * g_SkyScrollSpeed);
                SkyEffect.Parameters["TexOffset"].SetValue(TexOffset);
            }
            foreach (var pass in SkyEffect.CurrentTechnique.Passes)
            {
                WorMat.Translation = GameFrame.GameCamera.mPos;
                // Follows the camera in X and Y but stays at Z = 0, so the dome's height does not
                // move with the camera.
                WorMat.M43 = 0f;
                SkyEffect.Parameters["xWorld"].SetValue(WorMat);
                pass.Apply();
                GameFrame.graphics.GraphicsDevice.Indices = IndexBuffer;
                GameFrame.graphics.GraphicsDevice.SetVertexBuffer(VertexBuff);
                // Draws all (W+1)(H+1) vertices as W*H*2 triangles, which is 32768 at the default
                // size.
                GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (SkyVertsWidth + 1) * (SkyVertsHeight + 1), 0, SkyVertsWidth * SkyVertsHeight * 2);
            }
            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

    }
}
