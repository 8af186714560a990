// "Effect <asset> <parameter>... <technique>...": an MGFX (version 10, OpenGL profile 0) effect
// inside an XNB, as MonoGame 3.8.3's EffectReader loads it.
//   parameter: Name:Type or Name:Type[count], Type one of float int bool Vector2 Vector3 Vector4
//              Matrix Texture2D Texture. Defaults: Matrix identity, Vector4 (1,1,1,1), others 0.
//   technique: Name=vs or Name=vs+ps, one pass each; the first is the current technique.
//              vs: sprite (no vertex shader: SpriteBatch's), screen, mesh, inst, matinst,
//              particle, flatparticle; ps: tex (the default), white (sprite and the particle
//              shaders have their own). Shaders.cs says what each reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ContentGen
{
    class Param
    {
        public string Name, Type;
        public int Class, PType, Rows, Cols, Count;
        public int Index;

        public bool IsTexture { get { return Class == 3; } }
        public int Slots { get { return (Class == 2 ? Cols : 1) * Math.Max(Count, 1); } }
    }

    static class EffectWriter
    {
        // Type name -> EffectParameterClass, EffectParameterType, rows, columns.
        static readonly Dictionary<string, int[]> Types = new Dictionary<string, int[]>
        {
            { "float", new[] { 0, 3, 1, 1 } }, { "int", new[] { 0, 2, 1, 1 } }, { "bool", new[] { 0, 1, 1, 1 } },
            { "Vector2", new[] { 1, 3, 1, 2 } }, { "Vector3", new[] { 1, 3, 1, 3 } }, { "Vector4", new[] { 1, 3, 1, 4 } },
            { "Matrix", new[] { 2, 3, 4, 4 } }, { "Texture2D", new[] { 3, 7, 0, 0 } }, { "Texture", new[] { 3, 5, 0, 0 } },
        };

        public static void Write(string outputDir, string name, string[] args)
        {
            var ps = new List<Param>();
            var techniques = new List<KeyValuePair<string, string[]>>();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('='), colon = arg.IndexOf(':');
                if (eq > 0)
                {
                    techniques.Add(new KeyValuePair<string, string[]>(arg.Substring(0, eq), arg.Substring(eq + 1).Split('+')));
                }
                else if (colon > 0)
                {
                    ps.Add(ParseParam(arg.Substring(0, colon), arg.Substring(colon + 1), ps.Count));
                }
                else
                {
                    throw new FormatException(name + ": expected Name:Type or Technique=kind, got " + arg);
                }
            }
            if (techniques.Count == 0)
            {
                throw new FormatException(name + ": no technique");
            }

            var fx = new Shaders(name, ps);
            var passes = techniques.Select(t => fx.Pass(t.Value[0], t.Value.Length > 1 ? t.Value[1] : null)).ToList();

            var mgfx = new MemoryStream();
            using (var w = new BinaryWriter(mgfx, Encoding.UTF8, true))
            {
                w.Write(fx.Buffers.Count);
                foreach (var cb in fx.Buffers)
                {
                    w.Write(cb.Name);
                    w.Write((short)(cb.Slots * 16));
                    w.Write(cb.Members.Count);
                    foreach (var m in cb.Members)
                    {
                        w.Write(m.Key.Index);
                        w.Write((ushort)(m.Value * 16));
                    }
                }
                w.Write(fx.Programs.Count);
                foreach (var s in fx.Programs)
                {
                    WriteShader(w, s);
                }
                w.Write(ps.Count);
                foreach (var p in ps)
                {
                    WriteParam(w, p, false);
                }
                w.Write(techniques.Count);
                for (int t = 0; t < techniques.Count; t++)
                {
                    w.Write(techniques[t].Key);
                    w.Write(0);
                    w.Write(1);
                    w.Write("P0");
                    w.Write(0);
                    w.Write(passes[t][0]);
                    w.Write(passes[t][1]);
                    w.Write(false);
                    w.Write(false);
                    w.Write(false);
                }
                w.Write(Signature);
            }

            byte[] body = mgfx.ToArray();
            Xnb.Write(outputDir, name, new[] { Xnb.Reader("EffectReader") }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(10 + body.Length);
                w.Write(Signature);
                w.Write((byte)10);
                w.Write((byte)0);
                w.Write(Hash(body));
                w.Write(body);
            });
        }

        const int Signature = 0x5846474D; // "MGFX"

        static Param ParseParam(string name, string type, int index)
        {
            int count = 0;
            int bracket = type.IndexOf('[');
            if (bracket > 0)
            {
                count = int.Parse(type.Substring(bracket + 1).TrimEnd(']'));
                type = type.Substring(0, bracket);
            }
            int[] t;
            if (!Types.TryGetValue(type, out t) || (count > 0 && t[0] == 3))
            {
                throw new FormatException("parameter " + name + ": unknown type " + type);
            }
            return new Param { Name = name, Type = type, Class = t[0], PType = t[1], Rows = t[2], Cols = t[3], Count = count, Index = index };
        }

        // Class, type, name, semantic, annotations, rows, columns, elements, struct members, then
        // the value (read as floats on OpenGL, also for bool and int) when it has no elements.
        static void WriteParam(BinaryWriter w, Param p, bool element)
        {
            w.Write((byte)p.Class);
            w.Write((byte)p.PType);
            w.Write(element ? "" : p.Name);
            w.Write("");
            w.Write(0);
            w.Write((byte)p.Rows);
            w.Write((byte)p.Cols);
            int elements = element ? 0 : p.Count;
            w.Write(elements);
            for (int i = 0; i < elements; i++)
            {
                WriteParam(w, p, true);
            }
            w.Write(0);
            if (elements == 0 && !p.IsTexture)
            {
                for (int i = 0; i < p.Rows * p.Cols; i++)
                {
                    float v = p.Class == 2 ? (i % 5 == 0 ? 1f : 0f) : p.Type == "Vector4" ? 1f : 0f;
                    w.Write(v);
                }
            }
        }

        // Stage, GLSL text, samplers (type 2D, texture slot, sampler slot, optional state: address
        // modes U V W (0 wrap), border colour, filter (0 linear), max anisotropy, max mip level, mip
        // bias; uniform name, parameter index), constant buffer indices, attributes (name, usage,
        // usage index, location).
        static void WriteShader(BinaryWriter w, ShaderProgram s)
        {
            byte[] code = Encoding.ASCII.GetBytes(s.Code);
            w.Write(s.Vertex);
            w.Write(code.Length);
            w.Write(code);
            w.Write((byte)(s.Texture == null ? 0 : 1));
            if (s.Texture != null)
            {
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(s.Wrap);
                if (s.Wrap)
                {
                    w.Write(new byte[] { 0, 0, 0 });
                    w.Write(new byte[] { 0, 0, 0, 0 });
                    w.Write((byte)0);
                    w.Write(4);
                    w.Write(0);
                    w.Write(0f);
                }
                w.Write("tex0");
                w.Write((byte)s.Texture.Index);
            }
            w.Write((byte)(s.Buffer < 0 ? 0 : 1));
            if (s.Buffer >= 0)
            {
                w.Write((byte)s.Buffer);
            }
            w.Write((byte)s.Attributes.Count);
            foreach (var a in s.Attributes)
            {
                w.Write(a.Name);
                w.Write((byte)a.Usage);
                w.Write((byte)a.UsageIndex);
                w.Write((short)0);
            }
        }

        // FNV-1a: the effect key MonoGame caches compiled effects by.
        static int Hash(byte[] data)
        {
            uint h = 2166136261;
            foreach (byte b in data)
            {
                h = (h ^ b) * 16777619;
            }
            return (int)h;
        }
    }
}
