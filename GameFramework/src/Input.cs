/*
 * Holds one frame of controller input as two stick vectors and a 16-bit mask of GameButs flags.
 * UpdateStateFromPad fills it from a GamePadState, and CopyFrom copies one instance into another.
 * While the camera setting selects a side-on camera and the camera is in Normal mode, both sticks
 * are turned a quarter turn. Triggers count as pressed from half travel.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameFramework
{
	public class Input
	{
		/// <summary>
		/// Test a button with ButState &amp; (UInt16)GameButs.ButA.
		/// </summary>
		public UInt16 ButState = 0;

		/// <summary>
		/// Vector2 is a struct, so the vectors are copied by value and the two instances share no
		/// state.
		/// </summary>
		public void CopyFrom(Input From)
		{
			ButState = From.ButState;
			MoveVec = From.MoveVec;
			ThrowVec = From.ThrowVec;
		}

		public void UpdateStateFromPad(GamePadState GPS)
		{
			ThrowVec = GPS.ThumbSticks.Right;
			MoveVec = GPS.ThumbSticks.Left;
			// Maps (x, y) to (y, −x): the stick pushed right, (1, 0), becomes (0, −1). CameraMode
			// is used as an index into SideOnCamera.
			if (GameFrame.GameCamera.SideOnCamera[(int)GameFrame.GameSettings.CameraMode] && GameFrame.GameCamera.mMode == Camera.CameraMode.Normal)
			{
				ThrowVec.X = GPS.ThumbSticks.Right.Y;
				ThrowVec.Y = -GPS.ThumbSticks.Right.X;
				MoveVec.X = GPS.ThumbSticks.Left.Y;
				MoveVec.Y = -GPS.ThumbSticks.Left.X;
			}
			// Reset on every call so that buttons released since the last call are cleared.
			ButState = 0;
			if (GPS.Buttons.A == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButA;
			}
			if (GPS.Buttons.B == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButB;
			}
			if (GPS.Buttons.X == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButX;
			}
			if (GPS.Buttons.Y == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButY;
			}
			if (GPS.Buttons.Start == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButStart;
			}
			if (GPS.Buttons.Back == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButSel;
			}
			if (GPS.DPad.Up == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButDPadUp;
			}
			if (GPS.DPad.Down == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButDPadDown;
			}
			if (GPS.DPad.Left == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButDPadLeft;
			}
			if (GPS.DPad.Right == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButDPadRight;
			}
			if (GPS.Buttons.LeftStick == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButLStickClick;
			}
			if (GPS.Buttons.RightStick == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButRStickClick;
			}
			if (GPS.Buttons.LeftShoulder == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButLBump;
			}
			if (GPS.Buttons.RightShoulder == ButtonState.Pressed)
			{
				ButState |= (UInt16)GameButs.ButRBump;
			}
			// The threshold is inclusive, so a trigger at exactly 0.5 counts as pressed.
			if (GPS.Triggers.Right >= 0.5f)
			{
				ButState |= (UInt16)GameButs.ButRTrig;
			}
			if (GPS.Triggers.Left >= 0.5f)
			{
				ButState |= (UInt16)GameButs.ButLTrig;
			}
		}
		public Vector2 MoveVec = new Vector2();
		public Vector2 ThrowVec = new Vector2();

		/// <summary>
		/// Each value is one bit, and the sixteen of them fill a UInt16; ButRTrig, 0x8000, is the
		/// top bit, so every cast fits.
		/// </summary>
		public enum GameButs
		{
			ButA = 1,
			ButB = 2,
			ButX = 4,
			ButY = 8,
			ButSel = 0x10,
			ButStart = 0x20,
			ButDPadUp = 0x40,
			ButDPadDown = 0x80,
			ButDPadLeft = 0x100,
			ButDPadRight = 0x200,
			ButLStickClick = 0x400,
			ButRStickClick = 0x800,
			ButLBump = 0x1000,
			ButRBump = 0x2000,
			ButLTrig = 0x4000,
			ButRTrig = 0x8000
		}
	}
}
