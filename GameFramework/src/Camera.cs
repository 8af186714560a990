/*
 * Holds the view state (eye position, target, up vector and mode) and the audio listener. It picks
 * a preset view style from GameSettings.CameraMode through three parallel six-entry tables: names,
 * offsets and a side-on flag. Update runs once per game update from GameFrame's update step. It
 * first moves the audio listener to the current mPos, then steps the free-fly or level-editing
 * camera when that mode is active. The free-fly and script cameras keep their own position and
 * direction in mFreePos and mFreeDir and copy them into mPos and mTarget at the end.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace GameFramework
{
    public class Camera
    {
        /// <summary>
        /// Update acts only on Free and LevelEditing. Every other mode leaves mPos and mTarget as
        /// whoever last set them.
        /// </summary>
        public enum CameraMode
        {
            Normal,
            Free,
            LevelEditing,
            // Read by the game; nothing sets them.
            CM_Satelite,
            CAMERA_RACE_BOOST
        }
        public Vector3 mTarget = new Vector3();
        public Vector3 Vel = new Vector3();
        public AudioListener mAudioListener = new AudioListener();
        public bool CutCamera = false;
        public Vector3 mPos = new Vector3();
        public Vector3 mUp = new Vector3();
        public CameraMode mMode;
        Vector3 CloseOffsets = new Vector3(0, 32f, 22.6f);
        Vector3 ZoomedOutOffsets = new Vector3(0f, 17f, 30f);
        Vector3 SideOffsets = new Vector3(27f, 0f, 27f);
        /// <summary>
        /// Up vector chosen by SetCameraOffsets: Z-up for the side-on presets and Y-up for the
        /// rest.
        /// </summary>
        Vector3 mCameraUp = new Vector3();

        /// <summary>
        /// Free-fly and script camera state, kept across updates. mFreeDir starts as a unit vector
        /// and is only ever rotated, so its length stays near 1 and mTarget sits about one unit
        /// ahead of mPos.
        /// </summary>
        public Vector3 mFreePos = new Vector3(0, 0f, 3f);
        public Vector3 mFreeDir = new Vector3(0f, 1.0f, 0.0f);

        /// <summary>
        /// Indexed by GameSettings.CameraMode, alongside CameraNames and CameraOffsets. The three
        /// tables must stay the same length, because SetCameraOffsets range-checks against
        /// CameraOffsets but then indexes this array.
        /// </summary>
        public bool[] SideOnCamera = new bool[] { false, false, false, false, true, true };

        private string[] CameraNames = new string[] { 
            "Overhead",
            "Classic",
            "Action",
            "Field",
            "Side On",
            "Broad Cast" };

        private Vector3[] CameraOffsets = new Vector3[] { 
            new Vector3(0f, 21f, 17f),
            new Vector3(0f, 20f, 10f),
            new Vector3(0f, 17.15f, 7f),
            new Vector3(0f, 12.86f, 5.11f),
            new Vector3(27f, 0f, 15.12f),
            new Vector3(27f, -9.24f, 15.45f)
        };

        /// <summary>
        /// Clamps the saved preset index into range and picks the matching up vector. Example:
        /// CameraMode 7 becomes 0 (Overhead, Y-up), and CameraMode 4 (Side On) gives Z-up. Unlike
        /// GetCameraName, this method does not save the reset value.
        /// </summary>
        public void SetCameraOffsets()
        {
            if (GameFrame.GameSettings.CameraMode >= CameraOffsets.Length)
            {
                GameFrame.GameSettings.CameraMode = 0;
            }
            if (GameFrame.GameSettings.CameraMode < 0)
            {
                GameFrame.GameSettings.CameraMode = 0;
            }
            if (SideOnCamera[GameFrame.GameSettings.CameraMode] == true)
            {
                mCameraUp.X = 0.0f;
                mCameraUp.Y = 0.0f;
                mCameraUp.Z = 1.0f;
            }
            else
            {
                mCameraUp.X = 0.0f;
                mCameraUp.Y = 1.0f;
                mCameraUp.Z = 0.0f;
            }
        }
        public string GetCameraName()
        {
            // An index out of range either way resets to 0. The reset value is saved, so a stale
            // index does not come back next run.
            if (GameFrame.GameSettings.CameraMode >= CameraNames.Length || GameFrame.GameSettings.CameraMode < 0)
            {
                GameFrame.GameSettings.CameraMode = 0;
                GameFrame.GameSettings.Save();
            }
            return CameraNames[GameFrame.GameSettings.CameraMode];
        }
        /// <summary>
        /// Chooses the up vector for the current preset, then puts both target and position at the
        /// origin.
        /// </summary>
        public void Init()
        {
            SetCameraOffsets();
            mTarget.X = 0;
            mTarget.Y = 0;
            mTarget.Z = 0;
            mPos.X = mTarget.X;
            mPos.Y = mTarget.Y;
            mPos.Z = 0;
        }
        /// <summary>
        /// Returns to Normal mode, where Update no longer steps the camera, with the target at the
        /// origin.
        /// </summary>
        public void SetCamera()
        {
            mTarget = Vector3.Zero;
            mMode = CameraMode.Normal;
        }
        /// <summary>
        /// Fixed pose with Z up: the eye is at height 2 and looks along +Y and slightly down toward
        /// (0, 5, 1.5).
        /// </summary>
        public void SetCamForFE1()
        {
            mPos = new Vector3(0f, 0f, 2f);
            mTarget = new Vector3(0f, 5f, 1.5f);
            mUp = new Vector3(0, 0, 1f);
        }
        public void UpdateLevelEditingCamera()
        {
            
        }
        /// <summary>
        /// Builds a basis from mFreeDir and world Z: u is the sideways axis and v is the camera's
        /// own up. mFreeDir must not be parallel to Z, or the cross product is zero and Normalize
        /// leaves u as NaN.
        /// </summary>
        public void UpdateFreeFlyCamera()
        {
            mUp.X = 0;
            mUp.Y = 0;
            mUp.Z = 1;
            Vector3 u = Vector3.Cross(mFreeDir, mUp);
            u.Normalize();
            Vector3 v = Vector3.Cross(u, mFreeDir);
            v.Normalize();
            
            Matrix rot = Matrix.Identity;
            // Every pad steers the same camera. Because u and v are computed once, later pads
            // rotate about the axes from before this update. Speed runs from 1 with the left
            // trigger released to 11 fully pulled; a half pull gives 6, so full left stick forward
            // moves 6 units this update.
            for (int a = 0; a < GameFrame.CurrentPadState.Length; a++)
            {
               
                float speed = 1.0f + 10.0f* GameFrame.CurrentPadState[a].Triggers.Left;
                if (GameFrame.CurrentPadState[a].Buttons.LeftShoulder == ButtonState.Released)
                {
                    mFreePos = mFreePos + GameFrame.CurrentPadState[a].ThumbSticks.Left.Y * mFreeDir * speed;
                    // The right stick turns the view only past a 0.2 dead band. Y pitches about u
                    // and X yaws about v, by 0.01 * speed radians per update.
                    if (Math.Abs(GameFrame.CurrentPadState[a].ThumbSticks.Right.Y) > 0.2f)
                    {
                        rot = Matrix.CreateFromAxisAngle(u, -GameFrame.CurrentPadState[a].ThumbSticks.Right.Y * 0.01f * speed);
                        mFreeDir = Vector3.Transform(mFreeDir, rot);
                    }
                    if (Math.Abs(GameFrame.CurrentPadState[a].ThumbSticks.Right.X) > 0.2f)
                    {
                        rot = Matrix.CreateFromAxisAngle(v, -GameFrame.CurrentPadState[a].ThumbSticks.Right.X * 0.01f * speed);
                        mFreeDir = Vector3.Transform(mFreeDir, rot);
                    }
                    mFreePos = mFreePos + u * GameFrame.CurrentPadState[a].ThumbSticks.Left.X * speed;
                }
                else
                {
                    // With the left shoulder held, the left stick no longer moves the camera.
                    // Instead it rotates the renderer's light direction about world Z and then
                    // world X.
                    rot = Matrix.CreateRotationZ(GameFrame.CurrentPadState[a].ThumbSticks.Left.X * 0.05f * speed);
                    GameFrame.GameRenderer.LightDir = Vector4.Transform(GameFrame.GameRenderer.LightDir, rot);
                    rot = Matrix.CreateRotationX(GameFrame.CurrentPadState[a].ThumbSticks.Left.Y * 0.05f * speed);
                    GameFrame.GameRenderer.LightDir = Vector4.Transform(GameFrame.GameRenderer.LightDir, rot);
                
                }
            }
            
            // The target is one direction length ahead of the eye.
            mPos = mFreePos;
            mTarget = mFreePos + mFreeDir;
        }

        /// <summary>
        /// Moves on its own each call, 0.1 * speed forward and 0.1 * speed sideways along u, with
        /// speed taken from pad 0's left trigger (1 to 11). With the trigger released that is 0.1
        /// units each way per call.
        /// </summary>
        void UpdateScriptCamera()
        {
            mUp.X = 0;
            mUp.Y = 0;
            mUp.Z = 1;
            Vector3 u = Vector3.Cross(mFreeDir, mUp);
            u.Normalize();
            Vector3 v = Vector3.Cross(u, mFreeDir);
            v.Normalize();

            Matrix rot = Matrix.Identity;
            float speed = 1.0f + 10.0f * GameFrame.CurrentPadState[0].Triggers.Left;
            mFreePos = mFreePos + 0.1f * mFreeDir * speed;
            mFreePos = mFreePos + u * 0.1f * speed;
            
            mPos = mFreePos;
            mTarget = mFreePos + mFreeDir;
        }
        public void Update()
        {
            // The listener takes mPos from before this update's camera step, so it trails the
            // camera by one update. Its velocity is always reported as zero.
            mAudioListener.Position = mPos;
            mAudioListener.Velocity = Vector3.Zero;
            // CutCamera is cleared only in the two modes handled here.
            if (mMode == CameraMode.Free)
            {
                UpdateFreeFlyCamera();
                CutCamera = false;
            }
            else if (mMode == CameraMode.LevelEditing)
            {
                UpdateLevelEditingCamera();
                CutCamera = false;
            }
        }
    }
}
