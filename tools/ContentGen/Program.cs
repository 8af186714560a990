// Writes blank placeholder content that MonoGame 3.8.3 (DesktopGL) loads, from plain asset lists.
// Usage: ContentGen <output folder> <list file>...
// Each list line is "<Type> <asset name> [arguments]"; blank lines and lines starting with '#' are
// skipped; a line ending in '\' continues on the next. The type picks the writer below
// (TextureWriter.cs, ModelWriter.cs, EffectWriter.cs say what arguments each takes).
using System;
using System.Collections.Generic;
using System.IO;

namespace ContentGen
{
    delegate void AssetWriter(string outputDir, string name, string[] args);

    static class Program
    {
        static readonly Dictionary<string, AssetWriter> Writers = new Dictionary<string, AssetWriter>
        {
            { "Texture2D", TextureWriter.Write },
            { "Model", ModelWriter.Write },
            { "Effect", EffectWriter.Write },
            { "XactSettings", Xact.WriteSettings },
            { "XactWaveBank", Xact.WriteWaveBank },
            { "XactSoundBank", Xact.WriteSoundBank },
            { "XactCue", Xact.WriteCue },
        };

        static int Main(string[] argv)
        {
            if (argv.Length < 2)
            {
                Console.Error.WriteLine("usage: ContentGen <output folder> <list file>...");
                return 2;
            }
            string outputDir = argv[0];
            for (int i = 1; i < argv.Length; i++)
            {
                int lineNo = 0;
                string pending = "";
                foreach (string raw in File.ReadAllLines(argv[i]))
                {
                    lineNo++;
                    // A line ending in '\' continues on the next one.
                    string line = pending + raw.Trim();
                    if (line.EndsWith("\\"))
                    {
                        pending = line.Substring(0, line.Length - 1) + " ";
                        continue;
                    }
                    pending = "";
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    AssetWriter writer;
                    if (!Writers.TryGetValue(parts[0], out writer))
                    {
                        Console.Error.WriteLine(argv[i] + "(" + lineNo + "): unknown asset type " + parts[0]);
                        return 1;
                    }
                    string[] args = new string[parts.Length - 2];
                    Array.Copy(parts, 2, args, 0, args.Length);
                    writer(outputDir, parts[1], args);
                }
            }
            return 0;
        }
    }
}
