using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GameFramework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Tests
{
    /// <summary>
    /// Runs the real game (JaltaFen.Game, as Program starts it) in this process with Run(), and
    /// steps a script once a frame, after each Draw (the game's update tick runs beside it on its
    /// own thread). The script yields once per frame; when it ends the game exits. Keys go in as
    /// SDL events, which MonoGame reads only inside Run's loop. The game keeps its managers in
    /// statics (Game.GameMan, Game.MenuMan, GameFrame's), so their initializers are run again
    /// before and after each game: every game starts as in a fresh process. Saves go to a fresh
    /// folder (XNA_STORAGE_ROOT), level files are read from the output folder.
    /// </summary>
    public sealed class GameHarness : DrawableGameComponent
    {
        public readonly string StorageRoot;
        public int Frame;
        IEnumerator<int> Script;
        readonly HashSet<Keys> Held = new HashSet<Keys>();
        Exception Failure;

        GameHarness(JaltaFen.Game game, string storageRoot) : base(game)
        {
            StorageRoot = storageRoot;
        }

        /// <summary>
        /// Starts a game, runs script until it ends (or throws), and returns the harness with the
        /// game disposed and the statics fresh again; files it saved stay under StorageRoot
        /// (a fresh folder, or Root to start again on an earlier game's saves).
        /// </summary>
        public static GameHarness Run(Func<GameHarness, IEnumerable<int>> script, string Root = null)
        {
            Root = Root ?? Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", Root);
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            ReadyMonoGame();
            ResetStatics();
            GameHarness H;
            try
            {
                using (JaltaFen.Game game = new JaltaFen.Game())
                {
                    H = new GameHarness(game, Root);
                    H.Script = script(H).GetEnumerator();
                    game.Components.Add(H);
                    game.Run();
                }
            }
            finally
            {
                ResetStatics();
            }
            if (H.Failure != null)
            {
                throw new Exception("Script failed at frame " + H.Frame, H.Failure);
            }
            return H;
        }

        /// <summary>
        /// What MonoGame needs to run a second game in one process. A disposed game quits SDL,
        /// and Mesa's GLX crashes when SDL's video starts again, so SDL_Quit (MonoGame's Sdl.Quit)
        /// does nothing while the tests run and SDL stays up (each game still opens and closes its
        /// window). A disposed game also shuts OpenAL down but leaves the sound system marked as
        /// started, so it is marked as not started for the next game to start it again.
        /// </summary>
        static void ReadyMonoGame()
        {
            Assembly MonoGame = typeof(Microsoft.Xna.Framework.Game).Assembly;
            FieldInfo Quit = MonoGame.GetType("Sdl").GetField("Quit");
            Quit.SetValue(null, Delegate.CreateDelegate(Quit.FieldType, typeof(GameHarness).GetMethod(nameof(NoQuit), BindingFlags.Static | BindingFlags.NonPublic)));
            if (MonoGame.GetType("Microsoft.Xna.Framework.Audio.OpenALSoundController").GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) == null)
            {
                FieldInfo Sound = typeof(Microsoft.Xna.Framework.Audio.SoundEffect).GetField("_systemState", BindingFlags.Static | BindingFlags.NonPublic);
                Sound.SetValue(null, Enum.ToObject(Sound.FieldType, 0));
            }
        }

        static void NoQuit()
        {
        }

        /// <summary>
        /// Runs the static initializers again. Reflection's Invoke of a type initializer does
        /// nothing once the type is initialized, so its code is called through its pointer.
        /// </summary>
        static unsafe void ResetStatics()
        {
            foreach (Type T in new[] { typeof(GameFrame), typeof(JaltaFen.GameManager), typeof(JaltaFen.Game) })
            {
                RuntimeHelpers.RunClassConstructor(T.TypeHandle);
                ((delegate*<void>)T.TypeInitializer.MethodHandle.GetFunctionPointer())();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            Frame++;
            bool More;
            try
            {
                More = Script.MoveNext();
            }
            catch (Exception e)
            {
                Failure = e;
                More = false;
            }
            if (!More)
            {
                foreach (Keys K in new List<Keys>(Held))
                {
                    Up(K);
                }
                Game.Exit();
            }
        }

        /// <summary>
        /// Runs Action while the game's update tick is idle (after one tick ends, before EndDraw
        /// releases the next), so it may read and change what the tick uses. Call it from the script.
        /// </summary>
        public void BetweenTicks(Action Action)
        {
            GameFrame G = (GameFrame)Game;
            G.UpdateThreadEnd.WaitOne();
            try
            {
                Action();
            }
            finally
            {
                G.UpdateThreadEnd.Set();
            }
        }

        /// <summary>
        /// Frames until Condition holds; throws TimeoutException after Limit frames.
        /// </summary>
        public IEnumerable<int> Until(Func<bool> Condition, int Limit, string What)
        {
            for (int i = 0; !Condition(); i++)
            {
                if (i >= Limit)
                {
                    throw new TimeoutException(What + " not seen after " + Limit + " frames");
                }
                yield return Frame;
            }
        }

        /// <summary>
        /// Taps Key (held for two frames, as a short press at 30 ticks a second) until Condition
        /// holds, at most Tries times, waiting up to Wait frames after each tap.
        /// </summary>
        public IEnumerable<int> PressUntil(Keys Key, Func<bool> Condition, string What, int Tries = 5, int Wait = 30)
        {
            for (int t = 0; t < Tries && !Condition(); t++)
            {
                Down(Key);
                yield return Frame;
                yield return Frame;
                Up(Key);
                for (int i = 0; i < Wait && !Condition(); i++)
                {
                    yield return Frame;
                }
            }
            if (!Condition())
            {
                throw new TimeoutException(What + " not seen after " + Tries + " presses of " + Key);
            }
        }

        /// <summary>
        /// One tap of Key, then Wait frames.
        /// </summary>
        public IEnumerable<int> Press(Keys Key, int Wait = 10)
        {
            Down(Key);
            yield return Frame;
            yield return Frame;
            Up(Key);
            for (int i = 0; i < Wait; i++)
            {
                yield return Frame;
            }
        }

        /// <summary>
        /// Holds Key down while Down is true, releases it otherwise (no event if nothing changes).
        /// </summary>
        public void Hold(Keys Key, bool Down)
        {
            if (Down && !Held.Contains(Key))
            {
                this.Down(Key);
            }
            else if (!Down && Held.Contains(Key))
            {
                Up(Key);
            }
        }

        public void Down(Keys Key)
        {
            Held.Add(Key);
            PushKey(0x300, Key);
        }

        public void Up(Keys Key)
        {
            Held.Remove(Key);
            PushKey(0x301, Key);
        }

        // SDL_KeyboardEvent inside the 56-byte SDL_Event: type, timestamp, window, state, repeat,
        // then the keysym (scancode, key code, modifiers). MonoGame reads only type and key code.
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        struct SdlKeyEvent
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(12)] public byte State;
            [FieldOffset(20)] public int Sym;
        }

        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_PushEvent(ref SdlKeyEvent Event);

        static void PushKey(uint Type, Keys Key)
        {
            SdlKeyEvent E = new SdlKeyEvent { Type = Type, State = (byte)(Type == 0x300 ? 1 : 0), Sym = SdlKeyCode(Key) };
            if (SDL_PushEvent(ref E) != 1)
            {
                throw new InvalidOperationException("SDL_PushEvent failed for " + Key);
            }
        }

        static int SdlKeyCode(Keys Key)
        {
            switch (Key)
            {
                case Keys.Enter: return 13;
                case Keys.Escape: return 27;
                case Keys.Back: return 8;
                case Keys.Space: return 32;
                case Keys.Right: return 0x4000004F;
                case Keys.Left: return 0x40000050;
                case Keys.Down: return 0x40000051;
                case Keys.Up: return 0x40000052;
            }
            if (Key >= Keys.A && Key <= Keys.Z)
            {
                return 'a' + (Key - Keys.A);
            }
            if (Key >= Keys.D0 && Key <= Keys.D9)
            {
                return '0' + (Key - Keys.D0);
            }
            throw new ArgumentException("No SDL key code for " + Key);
        }
    }
}
