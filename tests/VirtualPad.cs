using System;
using System.Runtime.InteropServices;

namespace Tests
{
    /// <summary>
    /// A game controller attached in-process through SDL's virtual joystick API, which MonoGame's
    /// GamePad reads like a real pad. Call it from the game's own thread (the harness script).
    /// </summary>
    public class VirtualPad
    {
        const string SdlLib = "libSDL2-2.0.so.0";
        [DllImport(SdlLib)] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        [DllImport(SdlLib)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(SdlLib)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(SdlLib)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

        /// <summary>SDL's game controller button order, which a virtual controller maps one to one.</summary>
        public enum Button { A, B, X, Y, Back, Guide, Start, LeftStick, RightStick, LeftShoulder, RightShoulder, DPadUp, DPadDown, DPadLeft, DPadRight }

        readonly IntPtr joystick;

        /// <summary>Attaches a new pad; MonoGame gives it the next free PlayerIndex.</summary>
        public VirtualPad()
        {
            // Type 1 is SDL_JOYSTICK_TYPE_GAMECONTROLLER: 6 axes and 21 buttons as a controller.
            joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 6, 21, 0));
        }

        public void Set(Button button, bool down)
        {
            SDL_JoystickSetVirtualButton(joystick, (int)button, (byte)(down ? 1 : 0));
        }

        /// <summary>The left stick, -1..1 with up positive, as XNA reads it.</summary>
        public void LeftStick(float x, float y)
        {
            SDL_JoystickSetVirtualAxis(joystick, 0, (short)(x * 32767));
            SDL_JoystickSetVirtualAxis(joystick, 1, (short)(-y * 32767));
        }

        public void RightTrigger(float value)
        {
            SDL_JoystickSetVirtualAxis(joystick, 5, (short)(value * 32767));
        }
    }
}
