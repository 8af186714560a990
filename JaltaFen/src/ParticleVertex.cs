#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// Custom vertex format structure that describes the starting position
    /// and velocity of a particle. Unusually, the particle motion is computed
    /// on the graphics processor, not on the CPU. That means the shape of the
    /// particle trajectory curve is completely determined by these initial
    /// settings, plus the current elapsed time value.
    /// </summary>
    struct ParticleVertex
    {
        /// <summary>
        /// Field order must match the VertexDeclaration offsets: Corner 0, Position 4, Velocity 16,
        /// Random 28, Time 32, ending at 36 bytes as in SizeInBytes. Changing a field's type or
        /// order means updating both.
        /// </summary>
        public Short2 Corner;

        /// <summary>
        /// Declared with Position usage index 1, because Corner already takes Position index 0.
        /// </summary>
        public Vector3 Position;
        public Vector3 Velocity;
        public Color Random;
        public float Time;
        

        // Describe the layout of this vertex structure.
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
            new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
            new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(28, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
        );

        /// <summary>
        /// Describe the size of this vertex structure.
        /// </summary>
        public const int SizeInBytes = 36;
    }
}
