using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace JaltaFen
{
    /// <summary>
    /// Quad covering the whole of clip space, drawn as a two-triangle strip from a single vertex
    /// buffer. Same vertex layout as SHalfScreenQuad.
    /// </summary>
    public class SFullScreenQuad
    {
        struct QuadVertex
        {
            public Vector3 position;
            /// <summary>
            /// X and Y are texture coordinates into the screen; Z is the corner index the shadow
            /// shader uses to pick the far frustum corner: 0 top left, 1 top right,
            /// 2 bottom right, 3 bottom left.
            /// </summary>
            public Vector3 texCoordAndCornerIndex;
        }

        VertexBuffer vertexBuffer;

        public SFullScreenQuad(GraphicsDevice graphicsDevice)
        {
            vertexBuffer = new VertexBuffer(graphicsDevice, SHalfScreenQuad.vertexDeclaration, 4,
                    BufferUsage.None);
            QuadVertex[] verts = new QuadVertex[4];
            verts[0].position = new Vector3(1, 1, 1);
            verts[0].texCoordAndCornerIndex = new Vector3(1, 0, 1);
            verts[1].position = new Vector3(1, -1, 1);
            verts[1].texCoordAndCornerIndex = new Vector3(1, 1, 2);
            verts[2].position = new Vector3(-1, 1, 1);
            verts[2].texCoordAndCornerIndex = new Vector3(0, 0, 0);
            verts[3].position = new Vector3(-1, -1, 1);
            verts[3].texCoordAndCornerIndex = new Vector3(0, 1, 3);

            vertexBuffer.SetData<QuadVertex>(verts);
        }

        public void Draw(GraphicsDevice graphicsDevice)
        {
            graphicsDevice.SetVertexBuffer(vertexBuffer);
            graphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }
    }
}
