// The XNB container MonoGame's ContentManager reads (DesktopGL platform 'd', format version 5,
// uncompressed), and the small argument parsers the texture, model and effect writers share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ContentGen
{
    static class Xnb
    {
        // Reader type names as XNA wrote them; MonoGame maps the assembly name to its own.
        public static string Reader(string name)
        {
            return "Microsoft.Xna.Framework.Content." + name + ", Microsoft.Xna.Framework.Graphics";
        }

        // Layout: "XNB", platform, version, flags, file size; the type readers (name, version);
        // the shared resource count; the primary object (its reader index + 1, then its data);
        // then the shared resources, each written the same way as the primary object.
        public static void Write(string outputDir, string name, string[] readers, int sharedResources,
            Action<BinaryWriter> content)
        {
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body, Encoding.UTF8, true))
            {
                w.Write7BitEncodedInt(readers.Length);
                foreach (string reader in readers)
                {
                    w.Write(reader);
                    w.Write(0);
                }
                w.Write7BitEncodedInt(sharedResources);
                content(w);
            }
            string path = Path.Combine(outputDir, name.Replace('\\', '/') + ".xnb");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("XNBd"));
                w.Write((byte)5);
                w.Write((byte)0);
                w.Write((int)(10 + body.Length));
                w.Write(body.ToArray());
            }
        }

        // Texture2D (reader 1 of the file): Color format, one mip level, RGBA bytes.
        public static void WriteTexture(BinaryWriter w, int width, int height, byte[] rgba)
        {
            w.Write7BitEncodedInt(1);
            w.Write(0);
            w.Write(width);
            w.Write(height);
            w.Write(1);
            w.Write(width * height * 4);
            for (int i = 0; i < width * height; i++)
            {
                w.Write(rgba);
            }
        }

        static readonly Dictionary<string, string> Colours = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "White", "FFFFFFFF" }, { "Black", "000000FF" }, { "Grey", "B4B4B4FF" }, { "Gray", "B4B4B4FF" },
            { "Transparent", "00000000" }, { "FlatNormal", "8080FFFF" },
        };

        // A colour argument: a name above or RRGGBB / RRGGBBAA in hex. Default: neutral grey.
        public static byte[] Colour(string[] args, string fallback = "Grey")
        {
            string text = fallback;
            foreach (string a in args)
            {
                if (Colours.ContainsKey(a) || ((a.Length == 6 || a.Length == 8) && IsHex(a)))
                {
                    text = a;
                }
            }
            string hex;
            if (!Colours.TryGetValue(text, out hex))
            {
                hex = text.Length == 6 ? text + "FF" : text;
            }
            var rgba = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                rgba[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            }
            return rgba;
        }

        static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }

        // A "key=value" argument, or null.
        public static string Named(string[] args, string key)
        {
            foreach (string a in args)
            {
                if (a.StartsWith(key + "=", StringComparison.Ordinal))
                {
                    return a.Substring(key.Length + 1);
                }
            }
            return null;
        }

        // A "WxH" argument, or the default size.
        public static void Size(string[] args, int fallback, out int width, out int height)
        {
            width = height = fallback;
            foreach (string a in args)
            {
                string[] wh = a.Split('x');
                int x, y;
                if (wh.Length == 2 && int.TryParse(wh[0], out x) && int.TryParse(wh[1], out y) && x > 0 && y > 0)
                {
                    width = x;
                    height = y;
                }
            }
        }
    }
}
