/*
 * Builds a four-vertex buffer covering the right half of clip space (x 0 to 1, y -1 to 1, z 1) and
 * draws it as a two-triangle strip. Each vertex packs a second Vector3 into the Normal slot:
 * texture coordinates in x and y, a corner index in z. The constructor builds the right half;
 * CreateLeftHalfScreenQuad builds the mirrored left half in the same buffer field.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
public class SHalfScreenQuad
{

    public VertexBuffer VertexBuffer
    {
        get
        {
            return vertexBuffer;
        }
    }

    /// <summary>
    /// Position sits at byte 0 and the second vector at byte 12 (three 4-byte floats), giving a
    /// 24-byte stride that must match QuadVertex's field order.
    /// </summary>
    readonly static public VertexDeclaration vertexDeclaration = new VertexDeclaration(new VertexElement[] {
		new VertexElement(
			0,
			VertexElementFormat.Vector3,
			VertexElementUsage.Position,
			0),
		new VertexElement(
			sizeof(float) * 3,
			VertexElementFormat.Vector3,
			VertexElementUsage.Normal,
			0)});

    /// <summary>
    /// Field order and types must match vertexDeclaration, or SetData would feed shifted data to
    /// the shader.
    /// </summary>
    struct QuadVertex
    {
        public Vector3 position;
        public Vector3 texCoordAndCornerIndex;
    }

    VertexBuffer vertexBuffer;

    public SHalfScreenQuad(GraphicsDevice graphicsDevice)
    {
        CreateHalfScreenQuad(graphicsDevice);
    }

    public void Draw(GraphicsDevice graphicsDevice)
    {
        graphicsDevice.SetVertexBuffer(vertexBuffer);
        // A strip of four vertices yields two triangles, (0,1,2) and (1,2,3).
        graphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
    }

    void CreateHalfScreenQuad(GraphicsDevice graphicsDevice)
    {
        vertexBuffer = new VertexBuffer(graphicsDevice, vertexDeclaration, 4,
                BufferUsage.None);
        QuadVertex[] verts = new QuadVertex[4];
        // Order is top-right, bottom-right, top-left, bottom-left; U runs 0.5 to 1 so the right
        // half of a texture lands here, and V runs 0 at y = 1 to 1 at y = -1.
        verts[0].position = new Vector3(1, 1, 1);
        verts[0].texCoordAndCornerIndex = new Vector3(1, 0, 1);
        verts[1].position = new Vector3(1, -1, 1);
        verts[1].texCoordAndCornerIndex = new Vector3(1, 1, 2);
        verts[2].position = new Vector3(0, 1, 1);
        verts[2].texCoordAndCornerIndex = new Vector3(0.5f, 0, 0);
        verts[3].position = new Vector3(0, -1, 1);
        verts[3].texCoordAndCornerIndex = new Vector3(0.5f, 1, 3);

        vertexBuffer.SetData<QuadVertex>(verts);
    }

    void CreateLeftHalfScreenQuad(GraphicsDevice graphicsDevice)
    {
        vertexBuffer = new VertexBuffer(graphicsDevice, vertexDeclaration, 4,
                BufferUsage.None);
        QuadVertex[] verts = new QuadVertex[4];
        // Mirrors the right half: x spans -1 to 0 and U spans 0 to 0.5.
        verts[0].position = new Vector3(0, 1, 1);
        verts[0].texCoordAndCornerIndex = new Vector3(0.5f, 0, 1);
        verts[1].position = new Vector3(0, -1, 1);
        verts[1].texCoordAndCornerIndex = new Vector3(0.5f, 1, 2);
        verts[2].position = new Vector3(-1, 1, 1);
        verts[2].texCoordAndCornerIndex = new Vector3(0.0f, 0, 0);
        verts[3].position = new Vector3(-1, -1, 1);
        verts[3].texCoordAndCornerIndex = new Vector3(0.0f, 1, 3);

        vertexBuffer.SetData<QuadVertex>(verts);
    }

}
