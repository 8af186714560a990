// XACT placeholders in the forms MonoGame 3.8.3 reads: global settings (.xgs), in-memory wave
// banks (.xwb, one silent 16-bit PCM wave each) and sound banks (.xsb) whose cues all play that
// silence, once or looping for ever. List lines (write a space in a name as %20):
//   XactSettings <file.xgs> categories=<a,b,...> variables=<x,y,...>
//       the categories, then the cue instance variables the code sets (Cue.SetVariable);
//       Distance and OrientationAngle, which Cue.Apply3D sets, are always added.
//   XactWaveBank <file.xwb>                    the bank's name is the file name without extension
//   XactSoundBank <file.xsb> wavebank=<file.xwb> category=<a category of the settings line>
//   XactCue <cue name> <file.xsb> [loop]       the sound bank is written again with each new cue
// Lines must come in that order: settings, wave banks, sound banks, cues.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ContentGen
{
    static class Xact
    {
        const int SampleRate = 22050;
        const int SilentSamples = SampleRate / 10; // 0.1 s, mono
        const byte ZeroDecibels = 0xB4;            // XACT's volume byte for 0 dB
        const uint None = 0xFFFFFFFF;              // offset of an absent table

        class Bank
        {
            public string WaveBank;
            public ushort Category;
            public readonly List<string> Cues = new List<string>();
            public readonly List<bool> Loops = new List<bool>();
        }

        static readonly List<string> Categories = new List<string>();
        static readonly Dictionary<string, Bank> Banks = new Dictionary<string, Bank>();

        static string Arg(string[] args, string key)
        {
            foreach (string a in args)
            {
                if (a.StartsWith(key + "="))
                {
                    return Uri.UnescapeDataString(a.Substring(key.Length + 1));
                }
            }
            throw new ArgumentException("missing " + key + "=");
        }

        static void Save(string outputDir, string name, MemoryStream data)
        {
            string path = Path.Combine(outputDir, Uri.UnescapeDataString(name));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, data.ToArray());
        }

        static void Tag(BinaryWriter w, string tag)
        {
            w.Write(Encoding.ASCII.GetBytes(tag));
        }

        // Fixed 64-byte name field, zero padded.
        static void Name64(BinaryWriter w, string name)
        {
            byte[] field = new byte[64];
            Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 63), field, 0);
            w.Write(field);
        }

        static byte[] ZeroTerminated(IEnumerable<string> names)
        {
            var s = new MemoryStream();
            foreach (string n in names)
            {
                byte[] b = Encoding.ASCII.GetBytes(n);
                s.Write(b, 0, b.Length);
                s.WriteByte(0);
            }
            return s.ToArray();
        }

        public static void WriteSettings(string outputDir, string name, string[] args)
        {
            Categories.Clear();
            Categories.AddRange(Arg(args, "categories").Split(','));
            var vars = new List<string> { "Distance", "OrientationAngle" };
            vars.AddRange(Arg(args, "variables").Split(','));

            byte[] catNames = ZeroTerminated(Categories);
            const uint catsOffset = 77;                        // right after the header
            uint varsOffset = catsOffset + 10 * (uint)Categories.Count;
            uint catNamesOffset = varsOffset + 13 * (uint)vars.Count;
            uint varNamesOffset = catNamesOffset + (uint)catNames.Length;

            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            Tag(w, "XGSF");
            w.Write((ushort)0);                // tool version
            w.Write((ushort)42);               // format version
            w.Write((ushort)0);                // crc (not checked)
            w.Write(0L);                       // last modified
            w.Write((byte)1);                  // platform
            w.Write((ushort)Categories.Count);
            w.Write((ushort)vars.Count);
            w.Write(0);                        // two unknown shorts
            w.Write((ushort)0);                // RPC curves
            w.Write((ushort)0);                // DSP presets
            w.Write((ushort)0);                // DSP parameters
            w.Write(catsOffset);
            w.Write(varsOffset);
            w.Write(None);
            w.Write(None);                     // category name index
            w.Write(None);
            w.Write(None);                     // variable name index
            w.Write(catNamesOffset);
            w.Write(varNamesOffset);
            w.Write(None);                     // RPC curves
            w.Write(None);                     // DSP presets
            w.Write(None);                     // DSP parameters
            foreach (string c in Categories)
            {
                w.Write((byte)0xFF);           // no instance limit
                w.Write(0);                    // fade in, fade out (ms)
                w.Write((byte)0);              // instance flags
                w.Write((ushort)0xFFFF);       // parent: none
                w.Write(ZeroDecibels);         // volume
                w.Write((byte)0x02);           // public
            }
            for (int i = 0; i < vars.Count; i++)
            {
                // public, per cue instance; the two 3D ones are also reserved
                w.Write((byte)(i < 2 ? 0x0D : 0x05));
                w.Write(0f);                   // initial value
                w.Write(-1000000f);            // range wide enough that nothing the code sets is clamped
                w.Write(1000000f);
            }
            w.Write(catNames);
            w.Write(ZeroTerminated(vars));
            Save(outputDir, name, s);
        }

        public static void WriteWaveBank(string outputDir, string name, string[] args)
        {
            const int dataLength = SilentSamples * 2;
            const int dataOffset = 172;         // header 52 + bank data 96 + one entry 24
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            Tag(w, "WBND");
            w.Write(46);                        // version
            w.Write(44);                        // header version
            w.Write(52); w.Write(96);           // segments (offset, length): bank data,
            w.Write(148); w.Write(24);          // entry metadata,
            w.Write(dataOffset); w.Write(0);    // seek tables,
            w.Write(dataOffset); w.Write(0);    // entry names,
            w.Write(dataOffset); w.Write(dataLength); // wave data
            w.Write(0);                         // flags: in memory, no names, not compact
            w.Write(1);                         // entries
            Name64(w, Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(name)));
            w.Write(24);                        // entry metadata size
            w.Write(64);                        // entry name size
            w.Write(4);                         // alignment
            w.Write(0);                         // compact format (unused)
            w.Write(0L);                        // build time
            w.Write(SilentSamples << 4);        // flags and duration
            // mini format: PCM, 1 channel, rate, block align 2, 16 bits
            w.Write((uint)((1 << 2) | (SampleRate << 5) | (2 << 23)) | 0x80000000u);
            w.Write(0);                         // data offset
            w.Write(dataLength);
            w.Write(0);                         // loop start, loop length
            w.Write(0);
            w.Write(new byte[dataLength]);      // silence
            Save(outputDir, name, s);
        }

        public static void WriteSoundBank(string outputDir, string name, string[] args)
        {
            string category = Arg(args, "category");
            int index = Categories.IndexOf(category);
            if (index < 0)
            {
                throw new ArgumentException("category " + category + " is not on an XactSettings line above");
            }
            var bank = new Bank();
            bank.WaveBank = Path.GetFileNameWithoutExtension(Arg(args, "wavebank"));
            bank.Category = (ushort)index;
            Banks[name] = bank;
            WriteBank(outputDir, name, bank);
        }

        public static void WriteCue(string outputDir, string name, string[] args)
        {
            Bank bank;
            if (args.Length == 0 || !Banks.TryGetValue(args[0], out bank))
            {
                throw new ArgumentException("cue " + name + ": its sound bank is not on an XactSoundBank line above");
            }
            bank.Cues.Add(Uri.UnescapeDataString(name));
            bank.Loops.Add(Array.IndexOf(args, "loop") > 0);
            WriteBank(outputDir, args[0], bank);
        }

        // Every cue is a simple cue pointing at one of two sounds: a plain sound playing the
        // silent wave once, or a complex sound with one clip whose play-wave event loops it for ever.
        static void WriteBank(string outputDir, string name, Bank bank)
        {
            byte[] cueNames = ZeroTerminated(bank.Cues);
            int n = bank.Cues.Count;
            const uint waveBankNamesOffset = 138; // header 74 + bank name 64
            const uint cuesOffset = waveBankNamesOffset + 64;
            uint cueNamesOffset = cuesOffset + 5 * (uint)n;
            uint onceSound = cueNamesOffset + (uint)cueNames.Length;
            uint loopSound = onceSound + 12;
            uint loopEvents = loopSound + 10 + 9;

            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            Tag(w, "SDBK");
            w.Write((ushort)0);                // tool version
            w.Write((ushort)43);               // format version
            w.Write((ushort)0);                // crc (not checked)
            w.Write(0L);                       // last modified
            w.Write((byte)1);                  // platform
            w.Write((ushort)n);                // simple cues
            w.Write((ushort)0);                // complex cues
            w.Write((ushort)0);
            w.Write((ushort)n);                // all cues
            w.Write((byte)1);                  // wave banks
            w.Write((ushort)2);                // sounds
            w.Write((ushort)cueNames.Length);
            w.Write((ushort)0);
            w.Write(n > 0 ? cuesOffset : None);
            w.Write(None);                     // complex cues
            w.Write(cueNamesOffset);
            w.Write(None);
            w.Write(None);                     // variation tables
            w.Write(None);
            w.Write(waveBankNamesOffset);
            w.Write(None);                     // cue name hash table
            w.Write(None);                     // cue name hash values
            w.Write(onceSound);                // sounds
            Name64(w, Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(name)));
            Name64(w, bank.WaveBank);
            for (int i = 0; i < n; i++)
            {
                w.Write((byte)0);              // cue flags
                w.Write(bank.Loops[i] ? loopSound : onceSound);
            }
            w.Write(cueNames);

            // once: not complex; category, volume, pitch, priority, entry length; track 0 of wave bank 0
            w.Write((byte)0);
            w.Write(bank.Category);
            w.Write(ZeroDecibels);
            w.Write((short)0);
            w.Write((byte)0);
            w.Write((ushort)12);
            w.Write((ushort)0);
            w.Write((byte)0);

            // loop: complex with one clip
            w.Write((byte)1);
            w.Write(bank.Category);
            w.Write(ZeroDecibels);
            w.Write((short)0);
            w.Write((byte)0);
            w.Write((ushort)36);
            w.Write((byte)1);                  // clips
            w.Write(ZeroDecibels);             // clip volume
            w.Write(loopEvents);
            w.Write(0);                        // filter off, frequency
            w.Write((byte)1);                  // events
            w.Write(1);                        // play wave event at time 0
            w.Write((ushort)0);                // random offset
            w.Write((byte)0);
            w.Write((byte)0);                  // event flags
            w.Write((ushort)0);                // track 0
            w.Write((byte)0);                  // wave bank 0
            w.Write((byte)255);                // loop count: for ever
            w.Write(0);                        // pan angle, pan arc
            Save(outputDir, name, s);
        }
    }
}
