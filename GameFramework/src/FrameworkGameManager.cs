/*
 * Base game manager that GameFrame drives every frame through virtual hooks for update and
 * rendering. It also provides static normalize helpers that fall back to a fixed unit vector, a
 * rumble stop for all pads, and a loading-thread scaffold. Init creates the loading and
 * load-render threads and an unsignaled exit event but does not start them. LoadThreadUpdate marks
 * loading complete and, if a load-render thread exists, signals that event and joins the thread.
 * Update then runs PostLoadInit once, on the first call that sees LoadingCompleted.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;

namespace GameFramework
{
    public delegate void UpdateMenuFunc(int PadIndex);
    public delegate void UpdateMenuFuncParam(float Param);

    public class FrameworkGameManager
    {
        /// <summary>
        /// volatile because it is written by whichever thread runs LoadThreadUpdate and read in
        /// Update.
        /// </summary>
        public volatile bool LoadingCompleted = false;
        public bool QuitRequested = false;
        public bool PostLoadInited = false;
        public Thread LoadingThread = null;
        public Thread LoadRenderThread = null;
        public ManualResetEvent LoadThreadExit = null;
        public FrameworkGameManager()
        {

        }

        /// <summary>
        /// Normalizing a zero vector divides by a zero length and gives NaN components, and X is
        /// checked as the marker. Example: (0, 0, 0) becomes (0, 1, 0) instead of NaNs.
        /// </summary>
        public static void SafeNormalize(ref Vector3 v)
        {
            v.Normalize();
            if (Single.IsNaN(v.X))
            {
                v.X = 0.0f;
                v.Y = 1.0f;
                v.Z = 0.0f;
            }
        }
         public static void SafeNormalize(ref Vector2 v)
        {
            v.Normalize();
            if (Single.IsNaN(v.X))
            {
                v.X = 0.0f;
                v.Y = 1.0f;
            }
        }
         /// <summary>
         /// Same fallback for four components: a zero vector becomes (0, 1, 0, 0).
         /// </summary>
         public static void SafeNormalize(ref Vector4 v)
        {
            v.Normalize();
            if (Single.IsNaN(v.X))
            {
                v.X = 0.0f;
                v.Y = 1.0f;
                v.Z = 0.0f;
                v.W = 0.0f;
            }
        }
        public virtual void UpdateRenderStructs()
        {
        }
        #region rumble helpers
        public void StopRumble()
        {
            // Pads 0 to 3 map to PlayerIndex.One to PlayerIndex.Four.
            for (int pad = 0; pad < 4; pad++)
            {
                GamePad.SetVibration((PlayerIndex)pad, 0.0f, 0.0f);
            }
        }
        #endregion
        #region loader
        public void RenderSmallLoop()
        {
            while (!LoadThreadExit.WaitOne())
            {
                GameFrame.graphics.GraphicsDevice.SetRenderTarget((GameFrame.BaseGame().FrameworkMenuMan.MenuRenderTarget2));
                GameFrame.BaseGame().FrameworkMenuMan.RenderIntro(GameFrame.CurrentGameTime);
                GameFrame.BaseGame().FrameworkMenuMan.Render(GameFrame.CurrentGameTime);
                GameFrame.graphics.GraphicsDevice.SetRenderTarget(null);
                GameFrame.BaseGame().FrameworkMenuMan.RenderToFrameBuffer();
                GameFrame.graphics.GraphicsDevice.Present();
            }
        }
        public void LoadThreadUpdate()
        {
            // Pins the calling thread to hardware thread 5 before reporting that loading is
            // complete.
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
            LoadingCompleted = true;
            if (LoadRenderThread != null)
            {
                // The event is signaled before Join, so the render loop's wait returns and the
                // join can finish.
                LoadThreadExit.Set();
                LoadRenderThread.Join();
            }
        }
        public virtual void AbortAllThreads()
        {
            
        }
        public virtual void Init()
        {
            LoadingThread = new Thread(LoadThreadUpdate);
            LoadingThread.Name = "LoadingThread";
            LoadRenderThread = new Thread(RenderSmallLoop);
            LoadRenderThread.Name = "LoadRenderThread";
            LoadThreadExit = new ManualResetEvent(false); // unsignaled - so first time wait will block
        }
        #endregion
        public void PostLoadInit()
        {
        }
        public virtual void Update()
        {
            // The flag is set only after PostLoadInit returns, so PostLoadInit runs once per
            // manager.
            if (PostLoadInited == false && LoadingCompleted == true)
            {
                PostLoadInit();
                PostLoadInited = true;
            }
        }
        public virtual void Render()
        {
        }
        public virtual void PostProcessRender()
        {

        }
        public virtual void PreRender()
        {
        }
    }
}
