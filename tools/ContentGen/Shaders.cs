// The GLSL (1.10, as MonoGame's OpenGL effects are) of the placeholder effects, and the uniform
// layout MonoGame uploads: each shader reads its numeric parameters from one vec4 array
// ("vs_uniforms_vec4" / "ps_uniforms_vec4"), a parameter taking one vec4 per row (a Matrix four,
// stored transposed, so mat4(rows) gives XNA's row-vector product v * M). Every vertex shader ends
// with MonoGame's posFixup step (y flip for render targets, half-pixel offset, depth 0..1 to -1..1).
//
// Vertex shaders:
//   sprite        none: SpriteBatch's own vertex shader stays bound (use with SpriteBatch).
//   screen        position as given (clip space), uv = TEXCOORD0.xy + NORMAL0.xy (a quad carries
//                 one of the two; the other reads 0).
//   mesh          POSITION0 (+ NORMAL0 * ExtrudeFactor if declared) * World or xWorld (if
//                 declared) * ViewProj | xView * xProjection | View * Projection | g_matViewProj
//                 (the first all declared); uv = TEXCOORD0 * TexMat (if declared).
//   inst          as mesh without World; BLENDWEIGHT0 per instance = (x, y, z, scale).
//   matinst       as mesh without World; BLENDWEIGHT0..3 per instance = the world matrix rows.
//   particle      camera-facing quad per particle (ParticleVertex): Position + velocity and
//   flatparticle  gravity over its age; flat: the quad lies in the world XY plane.
// Pixel shaders: tex (texture of the first Texture parameter, slot 0, sampled linear and
// wrapped as texture-matrix scrolls need, times TintColor if declared), white, sprite (slot 0
// texture times the SpriteBatch colour), particle (texture times the particle colour).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ContentGen
{
    class ShaderProgram
    {
        public bool Vertex;
        public string Code;
        public Param Texture;
        public bool Wrap;
        public int Buffer = -1;
        public List<Attribute> Attributes = new List<Attribute>();
    }

    class Attribute
    {
        public string Name;
        public int Usage, UsageIndex;
    }

    class ConstantBuffer
    {
        public string Name;
        public int Slots;
        public List<KeyValuePair<Param, int>> Members = new List<KeyValuePair<Param, int>>();
    }

    class Shaders
    {
        public readonly List<ConstantBuffer> Buffers = new List<ConstantBuffer>();
        public readonly List<ShaderProgram> Programs = new List<ShaderProgram>();
        readonly Dictionary<string, int> built = new Dictionary<string, int>();
        readonly string effect;
        readonly List<Param> ps;
        ConstantBuffer cb;

        const string Header = "#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n";
        const string Fixup =
            "\tgl_Position.y = gl_Position.y * posFixup.y;\n" +
            "\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
            "\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n";

        public Shaders(string effect, List<Param> ps)
        {
            this.effect = effect;
            this.ps = ps;
        }

        // Vertex and pixel shader indices of one pass.
        public int[] Pass(string vs, string pixel)
        {
            string defaultPs = vs == "sprite" ? "sprite" : vs.EndsWith("particle") ? "particle" : "tex";
            pixel = pixel ?? defaultPs;
            if ((vs == "sprite") != (pixel == "sprite") || (pixel == "particle" && !vs.EndsWith("particle")))
            {
                throw new FormatException(effect + ": " + vs + "+" + pixel + " do not go together");
            }
            return new[] { vs == "sprite" ? -1 : Build("vs " + vs), Build("ps " + pixel) };
        }

        int Build(string key)
        {
            int index;
            if (built.TryGetValue(key, out index))
            {
                return index;
            }
            var s = new ShaderProgram { Vertex = key.StartsWith("vs") };
            cb = new ConstantBuffer { Name = s.Vertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4" };
            string body;
            switch (key)
            {
                case "vs screen": body = ScreenVs(s); break;
                case "vs mesh": case "vs inst": case "vs matinst": body = MeshVs(s, key.Substring(3)); break;
                case "vs particle": case "vs flatparticle": body = ParticleVs(s, key == "vs flatparticle"); break;
                case "ps tex": body = TexPs(s); break;
                case "ps white": body = "void main()\n{\n\tgl_FragColor = vec4(1.0);\n}\n"; break;
                case "ps sprite": body = SpritePs(s); break;
                case "ps particle": body = ParticlePs(s); break;
                default: throw new FormatException(effect + ": unknown shader kind " + key);
            }
            var code = new StringBuilder(Header);
            if (cb.Slots > 0)
            {
                code.Append("uniform vec4 " + cb.Name + "[" + cb.Slots + "];\n");
                s.Buffer = Buffers.Count;
                Buffers.Add(cb);
            }
            if (s.Vertex)
            {
                code.Append("uniform vec4 posFixup;\n");
            }
            if (s.Texture != null)
            {
                code.Append("uniform sampler2D tex0;\n");
            }
            foreach (var a in s.Attributes)
            {
                code.Append("attribute vec4 " + a.Name + ";\n");
            }
            s.Code = code.Append(body).ToString();
            built[key] = Programs.Count;
            Programs.Add(s);
            return Programs.Count - 1;
        }

        Param Find(string name, string type)
        {
            return ps.FirstOrDefault(p => p.Name == name && p.Type == type && p.Count == 0);
        }

        Param Need(string name, string type)
        {
            Param p = Find(name, type);
            if (p == null)
            {
                throw new FormatException(effect + ": the shaders need parameter " + name + ":" + type);
            }
            return p;
        }

        // The GLSL expression of a parameter, placing it in this shader's constant buffer.
        string U(Param p)
        {
            int slot = -1;
            foreach (var m in cb.Members)
            {
                if (m.Key == p)
                {
                    slot = m.Value;
                }
            }
            if (slot < 0)
            {
                slot = cb.Slots;
                cb.Members.Add(new KeyValuePair<Param, int>(p, slot));
                cb.Slots += p.Slots;
            }
            string a = cb.Name + "[" + slot + "]";
            switch (p.Type)
            {
                case "Matrix": return "mat4(" + a + ", " + cb.Name + "[" + (slot + 1) + "], " + cb.Name + "[" + (slot + 2) + "], " + cb.Name + "[" + (slot + 3) + "])";
                case "Vector2": return a + ".xy";
                case "Vector3": return a + ".xyz";
                case "Vector4": return a;
                default: return a + ".x";
            }
        }

        string U(string name, string type)
        {
            return U(Need(name, type));
        }

        static void Attr(ShaderProgram s, string name, int usage, int index)
        {
            s.Attributes.Add(new Attribute { Name = name, Usage = usage, UsageIndex = index });
        }

        Param FirstTexture(bool required)
        {
            Param t = ps.FirstOrDefault(p => p.IsTexture);
            if (t == null && required)
            {
                throw new FormatException(effect + ": the pixel shader needs a Texture2D parameter");
            }
            return t;
        }

        // VertexElementUsage: 0 Position, 1 Color, 2 TextureCoordinate, 3 Normal, 7 BlendWeight.
        string ScreenVs(ShaderProgram s)
        {
            Attr(s, "a_position", 0, 0);
            Attr(s, "a_texcoord", 2, 0);
            Attr(s, "a_normal", 3, 0);
            return "varying vec2 v_uv;\nvoid main()\n{\n" +
                "\tgl_Position = vec4(a_position.xyz, 1.0);\n" +
                "\tv_uv = a_texcoord.xy + a_normal.xy;\n" + Fixup + "}\n";
        }

        string MeshVs(ShaderProgram s, string kind)
        {
            Attr(s, "a_position", 0, 0);
            Attr(s, "a_normal", 3, 0);
            Attr(s, "a_texcoord", 2, 0);
            var b = new StringBuilder("varying vec2 v_uv;\nvoid main()\n{\n\tvec4 p = vec4(a_position.xyz, 1.0);\n");
            Param extrude = Find("ExtrudeFactor", "float");
            if (extrude != null)
            {
                b.Append("\tp.xyz += a_normal.xyz * " + U(extrude) + ";\n");
            }
            if (kind == "inst")
            {
                Attr(s, "a_instance0", 7, 0);
                b.Append("\tp = vec4(p.xyz * a_instance0.w + a_instance0.xyz, 1.0);\n");
            }
            else if (kind == "matinst")
            {
                for (int i = 0; i < 4; i++)
                {
                    Attr(s, "a_instance" + i, 7, i);
                }
                b.Append("\tp = mat4(a_instance0, a_instance1, a_instance2, a_instance3) * p;\n");
            }
            else
            {
                Param world = Find("World", "Matrix") ?? Find("xWorld", "Matrix");
                if (world != null)
                {
                    b.Append("\tp = p * " + U(world) + ";\n");
                }
            }
            string[][] chains = { new[] { "ViewProj" }, new[] { "xView", "xProjection" }, new[] { "View", "Projection" }, new[] { "g_matViewProj" } };
            string[] chain = chains.FirstOrDefault(c => c.All(n => Find(n, "Matrix") != null));
            if (chain == null)
            {
                throw new FormatException(effect + ": a mesh shader needs ViewProj, xView+xProjection, View+Projection or g_matViewProj (Matrix)");
            }
            b.Append("\tgl_Position = p" + string.Concat(chain.Select(n => " * " + U(n, "Matrix"))) + ";\n");
            Param texMat = Find("TexMat", "Matrix");
            b.Append(texMat != null ? "\tv_uv = (vec4(a_texcoord.xy, 0.0, 1.0) * " + U(texMat) + ").xy;\n" : "\tv_uv = a_texcoord.xy;\n");
            return b.Append(Fixup).Append("}\n").ToString();
        }

        // Age = CurrentTime - the vertex time, stretched by DurationRandomness; t = age / Duration
        // clamped to 0..1. The particle moves along its velocity, slowing to EndVelocity times its
        // start speed, and falls with Gravity; size goes from StartSize to EndSize, the colour is
        // between MinColor and MaxColor and fades in and out over t.
        string ParticleVs(ShaderProgram s, bool flat)
        {
            Attr(s, "a_corner", 0, 0);
            Attr(s, "a_position", 0, 1);
            Attr(s, "a_velocity", 3, 0);
            Attr(s, "a_random", 1, 0);
            Attr(s, "a_time", 2, 0);
            string view = U("View", "Matrix"), projection = U("Projection", "Matrix");
            var b = new StringBuilder("varying vec2 v_uv;\nvarying vec4 v_color;\nvoid main()\n{\n");
            b.Append("\tfloat age = (" + U("CurrentTime", "float") + " - a_time.x) * (1.0 + a_random.x * " + U("DurationRandomness", "float") + ");\n");
            b.Append("\tfloat t = clamp(age / max(" + U("Duration", "float") + ", 0.0001), 0.0, 1.0);\n");
            b.Append("\tfloat v0 = length(a_velocity.xyz);\n");
            b.Append("\tfloat v1 = v0 * " + U("EndVelocity", "float") + ";\n");
            b.Append("\tvec3 dir = v0 > 0.0 ? a_velocity.xyz / v0 : vec3(0.0);\n");
            b.Append("\tvec3 p = a_position.xyz + dir * (v0 * t + (v1 - v0) * t * t * 0.5) * " + U("Duration", "float") +
                " + " + U("Gravity", "Vector3") + " * age * t * 0.5;\n");
            b.Append("\tfloat size = mix(mix(" + U("StartSize", "Vector2") + ".x, " + U("StartSize", "Vector2") + ".y, a_random.y), mix(" +
                U("EndSize", "Vector2") + ".x, " + U("EndSize", "Vector2") + ".y, a_random.w), t);\n");
            b.Append("\tfloat angle = mix(" + U("RotateSpeed", "Vector2") + ".x, " + U("RotateSpeed", "Vector2") + ".y, a_random.x) * age;\n");
            b.Append("\tvec2 c = vec2(a_corner.x * cos(angle) - a_corner.y * sin(angle), a_corner.x * sin(angle) + a_corner.y * cos(angle));\n");
            if (flat)
            {
                b.Append("\tp.xy += c * size * 0.5;\n");
                b.Append("\tgl_Position = vec4(p, 1.0) * " + view + " * " + projection + ";\n");
            }
            else
            {
                b.Append("\tmat4 proj = " + projection + ";\n");
                b.Append("\tgl_Position = vec4(p, 1.0) * " + view + " * proj;\n");
                b.Append("\tgl_Position.xy += c * size * proj[1][1] * " + U("ViewportScale", "Vector2") + ";\n");
            }
            b.Append("\tv_color = mix(" + U("MinColor", "Vector4") + ", " + U("MaxColor", "Vector4") + ", a_random.z) * (t * (1.0 - t) * (1.0 - t) * 6.7);\n");
            b.Append("\tv_uv = (a_corner.xy + 1.0) * 0.5;\n");
            return b.Append(Fixup).Append("}\n").ToString();
        }

        string TexPs(ShaderProgram s)
        {
            s.Texture = FirstTexture(false);
            s.Wrap = true;
            Param tint = Find("TintColor", "Vector4");
            string colour = s.Texture != null ? "texture2D(tex0, v_uv)" : "vec4(1.0)";
            if (tint != null)
            {
                colour += " * " + U(tint);
            }
            return "varying vec2 v_uv;\nvoid main()\n{\n\tgl_FragColor = " + colour + ";\n}\n";
        }

        // Reads the varyings of MonoGame's SpriteEffect vertex shader.
        string SpritePs(ShaderProgram s)
        {
            s.Texture = FirstTexture(true);
            return "varying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n" +
                "\tgl_FragColor = texture2D(tex0, vTexCoord0.xy) * vFrontColor;\n}\n";
        }

        string ParticlePs(ShaderProgram s)
        {
            s.Texture = FirstTexture(true);
            return "varying vec2 v_uv;\nvarying vec4 v_color;\nvoid main()\n{\n" +
                "\tgl_FragColor = texture2D(tex0, v_uv) * v_color;\n}\n";
        }
    }
}
