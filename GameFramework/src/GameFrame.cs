/*
 * XNA game class that owns the shared static state: pads, keyboard, camera, renderer, settings and
 * the graphics device. It calls the game and menu managers, which must be registered before Run.
 * Game logic runs in ThreadUpdate, either inline in Update or on a separate update thread kept in
 * lockstep with drawing by two auto-reset events. In threaded mode, EndDraw waits for the current
 * update to finish, hands render data across, and then starts the next update so that it overlaps
 * the next Draw. Draw renders into MenuRenderTarget2 and copies the result to the back buffer.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using System.Threading;

namespace GameFramework
{
    public class GameFrame : Game
    {
        public enum SaveDeviceStates
        {
            eSaveDeviceNotChosen = 0,
            eSaveDeviceChosen = 1,
            eSaveDeviceChosenNull = 2,
        }
        /// <summary>
        /// One entry per PlayerIndex. ThreadUpdate shifts Current into Last before each read, so
        /// comparing the two finds presses and releases.
        /// </summary>
        public static GamePadState[] LastPadState = new GamePadState[4];
        public static GamePadState[] CurrentPadState = new GamePadState[4];
        
        public static GraphicsDeviceManager graphics;
        public static ContentManager content;
        public static KeyboardState LastKeyboardState;
        public static KeyboardState CurrentKeyboardState;

        public static Color mClearColour = Color.Black;
        public static Renderer GameRenderer = new Renderer();

        public static Camera GameCamera = new Camera();
        public static Settings GameSettings = new Settings();

        public FrameworkMenuManager FrameworkMenuMan;
        public FrameworkGameManager FrameworkGameMan;

        public static Version GameVersion = new Version("1.0.0.0");

        public static GameTime CurrentGameTime;

        /// <summary>
        /// False runs ThreadUpdate inline in Update. True runs it on UpdateThread, handed to and
        /// from the draw thread through UpdateThreadStart and UpdateThreadEnd.
        /// </summary>
        public bool RunThreaded = true; // flag for debugging things.
        public bool ThreadedUpdate = true;

        public static int preferredWindowWidth = 1280;
        public static int preferredWindowHeight = 720;

        public static int preferredWindowWidth43 = 1280;
        public static int preferredWindowHeight43 = 960;

        public static StorageDevice SaveDevice = null;
        public static SaveDeviceStates SaveDeviceChosen = SaveDeviceStates.eSaveDeviceNotChosen;

        public void RegisterManagers(FrameworkGameManager GM, FrameworkMenuManager MM)
        {
            FrameworkGameMan = GM;
            FrameworkMenuMan = MM;
        }
      

        public GameFrame()
        {
            // Set first, so BaseGame() works for anything created from here on.
            Instance = this;
            
            graphics = new GraphicsDeviceManager(this);
            content = new ContentManager(Services);
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            // The scene is drawn into MenuRenderTarget2 and only copied to the back buffer, which
            // needs no multisampling (Mesa under Xvfb has no multisampled visual).
            graphics.PreferMultiSampling = false;

            // The back buffer matches the display mode.
            graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
            graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
            graphics.SynchronizeWithVerticalRetrace = true;
            this.IsFixedTimeStep = true;
            // 33 ms per fixed step, about 30 updates per second.
            this.TargetElapsedTime = new TimeSpan(0, 0, 0, 0, 33);
            graphics.ApplyChanges();
            Components.Add(new Microsoft.Xna.Framework.GamerServices.GamerServicesComponent(this));

            // get game version
            System.Reflection.AssemblyName assemblyName = this.GetType().Assembly.GetName();
            // Replaces the default version with the assembly's version.
            GameVersion = assemblyName.Version;
        }

        static GameFrame Instance = null;
        public static GameFrame BaseGame()
        {
            return Instance;
        }
        public static DateTime StartTime;

        #region properties and globals
        public volatile bool UpdateInProgress = false;
        public ManualResetEvent UpdateThreadExit;
        public AutoResetEvent UpdateThreadStart;
        public AutoResetEvent UpdateThreadEnd;
        public Thread UpdateThread;
        #endregion

        #region global classes with non game specific members
        static public IAsyncResult SaveResult;
        #endregion

        #region graphic content loading
        /// <summary>
        /// The events are created before base.Initialize. In XNA, base.Initialize also calls
        /// LoadContent, so menu and renderer content loads before the Init calls below.
        /// RegisterManagers must have run before this, because the manager fields are used
        /// directly.
        /// </summary>
        protected override void Initialize()
        {
            StartTime = DateTime.Now;
            UpdateThreadExit = new ManualResetEvent(false);
            UpdateThreadStart = new AutoResetEvent(false);	 // false means unsignaled, after wait it resets
            UpdateThreadEnd = new AutoResetEvent(false);
            base.Initialize();
            GameCamera.Init();

            FrameworkMenuMan.Init();
            GameRenderer.Initialize();

            FrameworkGameMan.Init();

            graphics.GraphicsDevice.Clear(Color.Black);   
        }
        /// <summary>
        /// Only a windowed size is remembered, and it becomes the size ToggleFullScreen returns to.
        /// The render targets are rebuilt to match it.
        /// </summary>
        private void Window_ClientSizeChanged(object sender, EventArgs e)
        {
            PresentationParameters pars = graphics.GraphicsDevice.PresentationParameters;

            if (pars.IsFullScreen == false)
            {
                preferredWindowHeight = Window.ClientBounds.Height;
                preferredWindowWidth = Window.ClientBounds.Width;

                BaseGame().FrameworkMenuMan.CreateRenderTargets();
            }
        }

      

        protected override void LoadContent()
        {
            FrameworkMenuMan.LoadGraphicsContent();
            GameRenderer.LoadGraphicsContent();
            // When loading has already completed, LoadThreadUpdate is called directly on this
            // thread.
            if (BaseGame().FrameworkGameMan.LoadingCompleted == true)
            {
                BaseGame().FrameworkGameMan.LoadThreadUpdate();
            }
        }
        protected override void UnloadContent()
        {
            content.Unload();
            if (this.RunThreaded == true)
            {
                if (UpdateThread != null)
                {
                    FrameworkGameMan.AbortAllThreads();
                    // Exit is set before Start, so the update thread, woken from its wait on
                    // Start, sees Exit and returns instead of running one more update. Join then
                    // waits for the thread to end.
                    UpdateThreadExit.Set(); UpdateThreadStart.Set(); UpdateThread.Join();
                }
            }
        }
     
        #endregion
        private void StartThread()
        {
            // The update thread is pinned to hardware thread 4. It loops until UpdateThreadExit is
            // set.
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 4 });

            while (!UpdateThreadExit.WaitOne(0))
            {
                ThreadUpdate();
            }
        }
        private void ThreadUpdate()
        {
            if(this.RunThreaded == true)
            {
                UpdateThreadStart.WaitOne();             
                // Exit is checked again after waking, because shutdown also sets Start.
                if (UpdateThreadExit.WaitOne(0)) return;
            }
            
            for (int a = 0; a < CurrentPadState.Length; a++)
            {
                LastPadState[a] = CurrentPadState[a];
                CurrentPadState[a] = GamePad.GetState((PlayerIndex)a, GamePadDeadZone.Circular);
            }
            // The managers update first, so the camera then sees the same frame's pad states and
            // any mode change they made.
            FrameworkGameMan.Update();
            FrameworkMenuMan.Update();
            GameCamera.Update();
            if (this.RunThreaded == true)
            {                
                // Tells EndDraw this update is done.
                UpdateThreadEnd.Set();                
            }
        }
        protected override void Update(GameTime gameTime)
        {
            // On quit, the helper threads and the update thread are stopped and rumble is stopped
            // before exiting.
            if (FrameworkGameMan.QuitRequested == true)
            {
                FrameworkGameMan.AbortAllThreads();
                // Same stop sequence as UnloadContent: Exit, then Start to wake the thread, then
                // Join.
                if (UpdateThread != null) { UpdateThreadExit.Set(); UpdateThreadStart.Set(); UpdateThread.Join(); }
                FrameworkGameMan.StopRumble();
                this.Exit();
            }

            // Unthreaded, the whole update runs here on the game thread.
            if (RunThreaded == false)
            {
                ThreadUpdate();
            }
            base.Update(gameTime);
            // The keyboard is read on the game thread after the tick, so update code sees last
            // frame's keyboard state.
            // Threaded, it is read once per tick in EndDraw instead, so no key edge is lost when
            // several Updates run between two ticks (slow frames).
            if (RunThreaded == false)
            {
                LastKeyboardState = CurrentKeyboardState;
                CurrentKeyboardState = Keyboard.GetState();
            }
        }
        /// <summary>
        /// Threaded hand-off point: after presenting, the draw thread waits for the running update
        /// and reads the keyboard. It then lets the game manager copy render data while no update
        /// runs, and finally releases the next update, which runs during the next frame's Draw.
        /// </summary>
        protected override void EndDraw()
        {
            
            base.EndDraw();
            if (this.RunThreaded == true)
            {
                UpdateThreadEnd.WaitOne();
                LastKeyboardState = CurrentKeyboardState;
                CurrentKeyboardState = Keyboard.GetState();
                BaseGame().FrameworkGameMan.UpdateRenderStructs();
                UpdateThreadStart.Set();                
            }
        }
        bool firstrun = true;
        protected override void Draw(GameTime gameTime)
        {

            CurrentGameTime = gameTime;

            // The first threaded Draw starts the update thread, waits for one full update and
            // releases a second, then draws nothing itself. Trace: Start, update 1, End, Start,
            // update 2 begins; this frame's EndDraw then waits for update 2.
            if (firstrun == true && this.RunThreaded == true)
            {
                Thread.MemoryBarrier();
                UpdateThread = new Thread(StartThread);
                UpdateThread.Name = "UpdateThread";
                UpdateThread.Start();

                UpdateThreadStart.Set();
                UpdateThreadEnd.WaitOne();
                UpdateThreadStart.Set();                   
                Thread.MemoryBarrier();
                firstrun = false;

                base.Draw(gameTime);
                return;
            }
            
            GameRenderer.SetPerFrameDefaults();
            graphics.GraphicsDevice.SetRenderTarget(BaseGame().FrameworkMenuMan.MenuRenderTarget2);
            graphics.GraphicsDevice.Clear(mClearColour);
            // Game rendering is skipped while the intro shows, and the menu draws on top either
            // way.
            if (FrameworkMenuMan.mDisplayingIntro == false)
            {
                FrameworkGameMan.Render();
            }

            FrameworkMenuMan.Render(gameTime);
            FrameworkGameMan.PostProcessRender();
            // Draw everything.
            graphics.GraphicsDevice.SetRenderTarget(null);
            FrameworkMenuMan.RenderToFrameBuffer();            
            FrameworkMenuMan.PostFrameBufferRender();

            base.Draw(gameTime);
        }

        /// <summary>
        /// Sets the size for the mode being entered before toggling. Leaving full screen restores
        /// the remembered window size with vsync off, and entering uses the adapter's display mode
        /// with vsync on. The render targets are then rebuilt for the new size.
        /// </summary>
        public static void ToggleFullScreen(bool SaveSettings)
        {
            PresentationParameters pars = graphics.GraphicsDevice.PresentationParameters;

            if (pars.IsFullScreen == true)
            {
                graphics.PreferredBackBufferWidth = preferredWindowWidth;
                graphics.PreferredBackBufferHeight = preferredWindowHeight;
                graphics.SynchronizeWithVerticalRetrace = false;

            }
            else
            {
                GraphicsAdapter adapter = graphics.GraphicsDevice.Adapter;
                graphics.PreferredBackBufferWidth = adapter.CurrentDisplayMode.Width;
                graphics.PreferredBackBufferHeight = adapter.CurrentDisplayMode.Height;
                graphics.SynchronizeWithVerticalRetrace = true;
            }


            graphics.ToggleFullScreen();

            BaseGame().FrameworkMenuMan.CreateRenderTargets();
            if (SaveSettings == true)
            {
                GameSettings.Save();
            }
        }
    }

  

    
}
