/*
 * Captures one frame of player controls as a 16-bit button mask, a 2D move vector and two trigger
 * values, filled from either the keyboard or a gamepad state. Each update method clears the button
 * mask before setting bits, so the result holds only what is held down now. The keyboard path
 * reads GameFrame.CurrentKeyboardState, so GameFrame must have refreshed that state earlier in the
 * frame. CopyFrom copies all four fields from another instance.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using GameFramework;

namespace JaltaFen
{
    public class Input
    {
        /// <summary>
        /// One bit per GameButs value; bits 0 to 14 are used and the top bit is never set.
        /// </summary>
        public ushort ButState = new ushort();

        public float LeftTrigger = 0;
        public float RightTrigger = 0;

        public Vector2 MoveVec = new Vector2();

        /// <summary>
        /// Each value is a distinct single bit, so several can be OR'd into ButState after a cast
        /// to ushort, e.g. ButA | ButMenu = 0x4001.
        /// </summary>
        public enum GameButs
        {
            ButA = 0x0001,
            ButB = 0x0002,
            ButX = 0x0004,
            ButY = 0x0008,
            ButSel = 0x0010,
            ButStart = 0x0020,
            ButDPadUp = 0x0040,
            ButDPadDown = 0x0080,
            ButDPadLeft = 0x0100,
            ButDPadRight = 0x0200,
            ButLStickClick = 0x0400,
            ButRStickClick = 0x0800,
            ButLBump = 0x1000,
            ButRBump = 0x2000,
            ButMenu = 0x4000
        }

        public void CopyFrom(Input From)
        {
            ButState = From.ButState;
            MoveVec = From.MoveVec;
            LeftTrigger = From.LeftTrigger;
            RightTrigger = From.RightTrigger;
        }
        /// <summary>
        /// Keyboard input is digital only: each move axis ends as -1, 0 or 1, and RightTrigger as 0
        /// or 1. Right/D is tested after Left/A, so holding both gives X = 1; Down/S is tested
        /// after Up/W, so holding both gives Y = -1. Up gives positive Y, the same sign as the
        /// gamepad thumbstick.
        /// </summary>
        public void UpdateStateFromKeyboard()
        {
            // Reset everything first so released keys do not carry over from the previous call.
            MoveVec = Vector2.Zero;
            RightTrigger = LeftTrigger = 0;
            ButState = 0;
            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Left) || GameFrame.CurrentKeyboardState.IsKeyDown(Keys.A))
                MoveVec.X = -1;
            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Right) || GameFrame.CurrentKeyboardState.IsKeyDown(Keys.D))
                MoveVec.X = 1;
            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Up) || GameFrame.CurrentKeyboardState.IsKeyDown(Keys.W))
                MoveVec.Y = 1;
            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Down) || GameFrame.CurrentKeyboardState.IsKeyDown(Keys.S))
                MoveVec.Y = -1;

            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Space))
                RightTrigger = 1;

            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Enter))
            {
                ButState |= (ushort)GameButs.ButA;
            }
            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Escape))
            {
                ButState |= (ushort)GameButs.ButMenu;
            }
        }

        public void UpdateStateFromPad(GamePadState GPS)
        {
            // Stick components lie in -1 to 1 and replace MoveVec outright, so it needs no reset.
            MoveVec = GPS.ThumbSticks.Left;
            ButState = 0;

            if (GPS.Buttons.A == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButA;
            if (GPS.Buttons.B == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButB;
            if (GPS.Buttons.X == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButX;
            if (GPS.Buttons.Y == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButY;
            // Start sets both ButStart and ButMenu, so code testing ButMenu reacts to the pad's
            // Start and the keyboard's Escape alike.
            if (GPS.Buttons.Start == ButtonState.Pressed)
            {
                ButState |= (ushort)GameButs.ButStart;
                ButState |= (ushort)GameButs.ButMenu;
            }
            if (GPS.Buttons.Back == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButSel;

            if (GPS.DPad.Up == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButDPadUp;
            if (GPS.DPad.Down == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButDPadDown;
            if (GPS.DPad.Left == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButDPadLeft;
            if (GPS.DPad.Right == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButDPadRight;
            if (GPS.Buttons.LeftStick == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButLStickClick;
            if (GPS.Buttons.RightStick == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButRStickClick;
            if (GPS.Buttons.LeftShoulder == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButLBump;
            if (GPS.Buttons.RightShoulder == ButtonState.Pressed)
                ButState |= (ushort)GameButs.ButRBump;

            // Triggers are analog values from 0 to 1, unlike the keyboard path's fixed 1.
            LeftTrigger = GPS.Triggers.Left;
            RightTrigger = GPS.Triggers.Right;
        }
    }
}
