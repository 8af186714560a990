/*
 * Holds a two-triangle quad covering clip space from -1 to 1, with texture coordinates spanning 0
 * to 1, in GPU vertex and index buffers. Draw binds the buffers and issues the draw call in one
 * step. Callers drawing the quad repeatedly can bind once with ReadyBuffers and then call JustDraw
 * each time.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JaltaFen
{
    public class FullscreenQuad
    {

        private VertexBuffer vb;
        private IndexBuffer ib;

        public FullscreenQuad(GraphicsDevice GraphicsDevice)
        {
            // Positions are already in clip space, so no transform is needed. V runs opposite to
            // Y: the top edge, y = 1, gets v = 0 so that textures appear upright.
            VertexPositionTexture[] vertices = new VertexPositionTexture[4]
                {
                    new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1, 1)),
                    new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(0, 1)),
                    new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(0, 0)),
                    new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 0)),
                };

            vb = new VertexBuffer(GraphicsDevice, VertexPositionTexture.VertexDeclaration, vertices.Length, BufferUsage.None);
            vb.SetData(vertices);
            
            // Triangles 0-1-2 and 2-3-0 share the diagonal between vertices 0 and 2, covering the
            // quad with 4 vertices instead of 6.
            ushort[] indices = new ushort[6]
                {
                    0, 1, 2, 2, 3, 0
                };

            // Sixteen-bit indices suffice because the largest index is 3.
            ib = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.None);
            ib.SetData(indices);
        }

        public void Draw(GraphicsDevice GraphicsDevice)                               
        {
            GraphicsDevice.SetVertexBuffer(vb);
            GraphicsDevice.Indices = ib;
            // Arguments are base vertex 0, minimum vertex index 0, 4 vertices used, start index 0,
            // and 2 triangles.
            GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4, 0, 2);
        }

        public void ReadyBuffers(GraphicsDevice GraphicsDevice)
        {
            GraphicsDevice.SetVertexBuffer(vb);
            GraphicsDevice.Indices = ib;
        }
        public void JustDraw(GraphicsDevice GraphicsDevice)
        {
            // Draws whatever buffers are currently bound on the device, so ReadyBuffers (or Draw)
            // must have bound this quad's buffers first, with no other buffers bound in between.
            GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4, 0, 2);
        }
    }
}
