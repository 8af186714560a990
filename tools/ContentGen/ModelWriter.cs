// "Model <asset> [colour] [size=<half extent>]": a box (default half extent 1) centred on the
// origin, as one bone ("Root"), one mesh ("Box") with one part: 24 VertexPositionNormalTexture
// vertices, 36 16-bit indices, and a BasicEffect whose texture is "<asset>_0", written beside the
// model in the given colour (default neutral grey).
using System;
using System.Globalization;
using System.IO;

namespace ContentGen
{
    static class ModelWriter
    {
        public static void Write(string outputDir, string name, string[] args)
        {
            string sizeArg = Xnb.Named(args, "size");
            float s = sizeArg == null ? 1f : float.Parse(sizeArg, CultureInfo.InvariantCulture);
            byte[] rgba = Xnb.Colour(args);

            string texture = name + "_0";
            Xnb.Write(outputDir, texture, new[] { Xnb.Reader("Texture2DReader") }, 0,
                w => Xnb.WriteTexture(w, 4, 4, rgba));

            string[] readers =
            {
                Xnb.Reader("ModelReader"), Xnb.Reader("StringReader"), Xnb.Reader("VertexBufferReader"),
                Xnb.Reader("VertexDeclarationReader"), Xnb.Reader("IndexBufferReader"), Xnb.Reader("BasicEffectReader"),
            };
            Xnb.Write(outputDir, name, readers, 3, w =>
            {
                // Model (reader 1). Bone references are bytes (fewer than 255 bones), 0 = none.
                w.Write7BitEncodedInt(1);
                w.Write(1u);
                WriteString(w, "Root");
                WriteIdentity(w);
                w.Write((byte)0);
                w.Write(0u);
                w.Write(1);
                WriteString(w, "Box");
                w.Write((byte)1);
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(s * (float)Math.Sqrt(3));
                w.Write7BitEncodedInt(0);
                w.Write(1);
                w.Write(0);
                w.Write(24);
                w.Write(0);
                w.Write(12);
                w.Write7BitEncodedInt(0);
                w.Write7BitEncodedInt(1);
                w.Write7BitEncodedInt(2);
                w.Write7BitEncodedInt(3);
                w.Write((byte)1);
                w.Write7BitEncodedInt(0);

                // Shared resource 1: the vertex buffer (reader 3), declaration written raw.
                w.Write7BitEncodedInt(3);
                w.Write(32);
                w.Write(3);
                WriteElement(w, 0, 2, 0);
                WriteElement(w, 12, 2, 3);
                WriteElement(w, 24, 1, 2);
                w.Write(24u);
                WriteBox(w, s);

                // Shared resource 2: the index buffer (reader 5).
                w.Write7BitEncodedInt(5);
                w.Write(true);
                w.Write(36 * 2);
                for (int face = 0; face < 6; face++)
                {
                    foreach (int i in new[] { 0, 2, 1, 0, 3, 2 })
                    {
                        w.Write((ushort)(face * 4 + i));
                    }
                }

                // Shared resource 3: the BasicEffect (reader 6), texture by relative name.
                w.Write7BitEncodedInt(6);
                w.Write(Path.GetFileName(texture));
                w.Write(1f); w.Write(1f); w.Write(1f);
                w.Write(0f); w.Write(0f); w.Write(0f);
                w.Write(0f); w.Write(0f); w.Write(0f);
                w.Write(16f);
                w.Write(1f);
                w.Write(false);
            });
        }

        static void WriteString(BinaryWriter w, string s)
        {
            w.Write7BitEncodedInt(2);
            w.Write(s);
        }

        static void WriteIdentity(BinaryWriter w)
        {
            for (int i = 0; i < 16; i++)
            {
                w.Write(i % 5 == 0 ? 1f : 0f);
            }
        }

        // Offset, VertexElementFormat (1 Vector2, 2 Vector3), VertexElementUsage (0 Position,
        // 2 TextureCoordinate, 3 Normal), usage index 0.
        static void WriteElement(BinaryWriter w, int offset, int format, int usage)
        {
            w.Write(offset);
            w.Write(format);
            w.Write(usage);
            w.Write(0);
        }

        // Four vertices per face, counter-clockwise seen from outside; the indices take them in
        // clockwise order, XNA's front face, so CullCounterClockwise keeps the outside faces.
        static void WriteBox(BinaryWriter w, float s)
        {
            int[][] axes = { new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 } };
            foreach (int[] a in axes)
            {
                foreach (float sign in new[] { 1f, -1f })
                {
                    float[][] corners = { new[] { -1f, -1f }, new[] { 1f, -1f }, new[] { 1f, 1f }, new[] { -1f, 1f } };
                    for (int c = 0; c < 4; c++)
                    {
                        var p = new float[3];
                        var n = new float[3];
                        p[a[0]] = sign * s;
                        n[a[0]] = sign;
                        // Swap the in-plane axes on the negative face to keep the winding.
                        float u = corners[c][0], v = corners[c][1] * sign;
                        p[a[1]] = u * s;
                        p[a[2]] = v * s;
                        w.Write(p[0]); w.Write(p[1]); w.Write(p[2]);
                        w.Write(n[0]); w.Write(n[1]); w.Write(n[2]);
                        w.Write((u + 1) * 0.5f); w.Write((1 - v) * 0.5f);
                    }
                }
            }
        }
    }
}
