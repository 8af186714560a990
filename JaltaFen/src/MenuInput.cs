/*
 * Answers menu-navigation questions from keyboard and gamepad input: whether a direction or button
 * is held, how far a direction is pushed, and whether a press began this frame. Every method reads
 * the Current and Last snapshots on GameFrame and keeps no state of its own. Overloads taking an
 * int look at one source, where 0 is the keyboard and n is pad slot n-1. Parameterless overloads
 * check the keyboard and each pad slot, and return on the first match. Edge tests compare Current
 * with Last, so they fire only when Last holds the sample taken before Current.
 */
using GameFramework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace JaltaFen
{
    /// <summary>
    /// Has no fields, so one instance can be shared, and its answers change only when GameFrame's
    /// states do.
    /// </summary>
    public class MenuInput
    {

        /// <summary>
        /// Returns how far left is held, from 0 to 1. The Left key or D-pad left gives 1.0.
        /// Otherwise the first connected pad whose stick X is below -0.05 gives its negated X: X =
        /// -0.6 returns 0.6, while X = -0.03 falls in the dead zone and the loop moves to the next
        /// pad.
        /// </summary>
        public float LeftPressedVal()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Left))
            {
                return 1.0f;
            }

            // Pads are checked in slot order and the first one with input decides, so readings
            // from later pads are never combined.
            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Left == ButtonState.Pressed)
                    {
                        return 1.0f;
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.X < -0.05f)
                    {
                        return -GameFrame.CurrentPadState[i].ThumbSticks.Left.X;
                    }
                }
            }

            return 0.0f;
        }
        
        /// <summary>
        /// Reports right on one source, true only on the frame the press begins. An i of 0 reads
        /// the keyboard and n reads pad slot n-1. A negative i returns false, and an i past the pad
        /// array length throws IndexOutOfRangeException.
        /// </summary>
        public bool RightDeBounce(int i)
        {
            if(i < 0)
            {
                return false;
            }

            if(i == 0)
            {
                if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Right) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Right))
                {
                    return true;
                }
            }
            else
            {
                if(GameFrame.CurrentPadState[i-1].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i-1].DPad.Right == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i-1].DPad.Right != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    // The stick counts as a press only when it crosses 0.3 this frame. Last 0.1
                    // and current 0.5 returns true, but holding at 0.5 makes Last 0.5 next frame,
                    // which fails the < 0.3 test, so a held stick fires once.
                    if(GameFrame.CurrentPadState[i-1].ThumbSticks.Left.X > 0.3f)
                    {
                        if(GameFrame.LastPadState[i-1].ThumbSticks.Left.X < 0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same edge test as the indexed overload, but true if the keyboard or any connected pad
        /// slot begins a right press this frame.
        /// </summary>
        public bool RightDeBounce()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Right) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Right))
            {
                return true;
            }

            // LastPadState is indexed with the same i, so it needs at least as many entries as
            // CurrentPadState.
            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Right == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i].DPad.Right != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.X > 0.3f)
                    {
                        if(GameFrame.LastPadState[i].ThumbSticks.Left.X < 0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Select for one source: Enter for i = 0, or A or Start on pad i-1. Each counts only on
        /// the frame it goes down, so holding it does not repeat.
        /// </summary>
        public bool SelectPressed(int i)
        {
            if (i < 0)
            {
                return false;
            }

            if(i == 0)
            {
                if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Enter) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Enter))
                {
                    return true;
                }
            }
            else
            {
                if (GameFrame.CurrentPadState[i-1].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i-1].Buttons.A == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i-1].Buttons.A != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i-1].Buttons.Start == ButtonState.Pressed)
                    {
                        // Comparing with Released is the same test as the != Pressed used for A,
                        // because ButtonState has only those two values.
                        if(GameFrame.LastPadState[i-1].Buttons.Start == ButtonState.Released)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks pads before the keyboard. Since the result is only a bool, the order changes just
        /// which test short-circuits first.
        /// </summary>
        public bool SelectPressed()
        {
            for (int i=0; i < GameFrame.CurrentPadState.Length; i++)
            {
                //get game pad
                if (GameFrame.CurrentPadState[i].IsConnected)
                {
                    if (GameFrame.CurrentPadState[i].Buttons.A == ButtonState.Pressed)
                    {
                        if (GameFrame.LastPadState[i].Buttons.A != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if (GameFrame.CurrentPadState[i].Buttons.Start == ButtonState.Pressed)
                    {
                        if (GameFrame.LastPadState[i].Buttons.Start == ButtonState.Released)
                        {
                            return true;
                        }
                    }
                }
            }

            //keyboard is belong to us now
            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Enter) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Enter))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Edge-detected Y: the Y key for index 0, or the Y button on pad PadIndex-1, with the same
        /// index rules as the other indexed overloads.
        /// </summary>
        public bool YPressed(int PadIndex)
        {
            if (PadIndex < 0)
            {
                return false;
            }

            if (PadIndex == 0)
            {
                if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Y) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Y))
                {
                    return true;
                }
            }
            else
            {
                // Converts the 1-based index callers pass into the 0-based pad array slot.
                int PI = PadIndex - 1;

                if (GameFrame.CurrentPadState[PI].IsConnected)
                {
                    if (GameFrame.CurrentPadState[PI].Buttons.Y == ButtonState.Pressed)
                    {
                        if (GameFrame.LastPadState[PI].Buttons.Y != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True if the Y button on any connected pad, or the Y key, went down since the Last state.
        /// </summary>
        public bool YPressed()
        {
            for (int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if (GameFrame.CurrentPadState[i].IsConnected)
                {
                    if (GameFrame.CurrentPadState[i].Buttons.Y == ButtonState.Pressed)
                    {
                        if (GameFrame.LastPadState[i].Buttons.Y != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }
                }
            }

            if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Y) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Y))
            {
                return true;
            }


            return false;
        }

        /// <summary>
        /// Left counterpart of RightDeBounce(int), with the stick threshold at -0.3.
        /// </summary>
        public bool LeftDeBounce(int i)
        {
            if(i < 0)
            {
                return false;
            }

            if(i == 0)
            {
                if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Left) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Left))
                {
                    return true;
                }
            }
            else
            {
                if(GameFrame.CurrentPadState[i-1].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i-1].DPad.Left == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i-1].DPad.Left != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    // Fires when X moves from above -0.3 to below it, for example Last -0.1 and
                    // current -0.5. Staying at -0.5 next frame fails the > -0.3 test.
                    if(GameFrame.CurrentPadState[i-1].ThumbSticks.Left.X < -0.3f)
                    {
                        if(GameFrame.LastPadState[i-1].ThumbSticks.Left.X > -0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the keyboard first, then each connected pad slot, returning on the first left
        /// press that begins this frame.
        /// </summary>
        public bool LeftDeBounce()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Left) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Left))
            {
                return true;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Left == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i].DPad.Left != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.X < -0.3f)
                    {
                        if(GameFrame.LastPadState[i].ThumbSticks.Left.X > -0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Edge-detected back: the Back key for i = 0, or the B button on pad i-1 going from
        /// Released to Pressed.
        /// </summary>
        public bool BackPressed(int i)
        {
            if (i < 0)
            {
                return false;
            }

            if(i == 0)
            {
                if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Back) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Back))
                {
                    return true;
                }
            }
            else
            {
                if(GameFrame.CurrentPadState[i-1].Buttons.B == ButtonState.Pressed)
                {
                    if(GameFrame.LastPadState[i-1].Buttons.B == ButtonState.Released)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True if the Back key or the B button in any pad slot changed from Released to Pressed
        /// this frame.
        /// </summary>
        public bool BackPressed()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Back) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Back))
            {
                return true;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].Buttons.B == ButtonState.Pressed)
                {
                    if(GameFrame.LastPadState[i].Buttons.B == ButtonState.Released)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same scheme as LeftPressedVal on the Y axis. It returns 1.0 for the Up key or D-pad up,
        /// otherwise the stick Y of the first connected pad above 0.05. That Y is returned
        /// unchanged because up is already positive, so Y = 0.4 returns 0.4.
        /// </summary>
        public float UpPressedVal()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Up))
            {
                return 1.0f;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Up == ButtonState.Pressed)
                    {
                        return 1.0f;
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.Y > 0.05f)
                    {
                        return GameFrame.CurrentPadState[i].ThumbSticks.Left.Y;
                    }
                }
            }

            return 0.0f;
        }


        /// <summary>
        /// Edge-detected down for one source. The stick must be below -0.3 now after being above
        /// -0.3 in the Last state.
        /// </summary>
        public bool DownDeBounce(int i)
        {
            if(i < 0)
            {
                return false;
            }

            if(i == 0)
            {
                if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Down) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Down))
                {
                    return true;
                }
            }
            else
            {
                if(GameFrame.CurrentPadState[i-1].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i-1].DPad.Down == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i-1].DPad.Down != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i-1].ThumbSticks.Left.Y < -0.3f)
                    {
                        if(GameFrame.LastPadState[i-1].ThumbSticks.Left.Y > -0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True if the keyboard or any connected pad slot begins a down press this frame.
        /// </summary>
        public bool DownDeBounce()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Down) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Down))
            {
                return true;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Down == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i].DPad.Down != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.Y < -0.3f)
                    {
                        if(GameFrame.LastPadState[i].ThumbSticks.Left.Y > -0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Edge-detected up for one source. Stick Y fires when it crosses above 0.3, for example
        /// Last 0.2 and current 0.7.
        /// </summary>
        public bool UpDeBounce(int i)
        {
            if(i < 0)
            {
                return false;
            }

            if(i == 0)
            {
                if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Up) &&
                    !GameFrame.LastKeyboardState.IsKeyDown(Keys.Up))
                {
                    return true;
                }
            }
            else
            {
                if(GameFrame.CurrentPadState[i-1].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i-1].DPad.Up == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i-1].DPad.Up != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i-1].ThumbSticks.Left.Y > 0.3f)
                    {
                        if(GameFrame.LastPadState[i-1].ThumbSticks.Left.Y < 0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True if the keyboard or any connected pad slot begins an up press this frame.
        /// </summary>
        public bool UpDeBounce()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Up) &&
                !GameFrame.LastKeyboardState.IsKeyDown(Keys.Up))
            {
                return true;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Up == ButtonState.Pressed)
                    {
                        if(GameFrame.LastPadState[i].DPad.Up != ButtonState.Pressed)
                        {
                            return true;
                        }
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.Y > 0.3f)
                    {
                        if(GameFrame.LastPadState[i].ThumbSticks.Left.Y < 0.3f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Analog down: Y below -0.05 is negated into a positive amount, so Y = -0.8 returns 0.8.
        /// The key or D-pad gives 1.0.
        /// </summary>
        public float DownPressedVal()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Down))
            {
                return 1.0f;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Down == ButtonState.Pressed)
                    {
                        return 1.0f;
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.Y < -0.05f)
                    {
                        return -GameFrame.CurrentPadState[i].ThumbSticks.Left.Y;
                    }
                }
            }

            return 0.0f;
        }

        /// <summary>
        /// A level test, not an edge test: true on every frame that right is held through the Right
        /// key, D-pad right, or stick X above 0.3 on any connected pad. No Last state is read.
        /// </summary>
        public bool RightPressed()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Right))
            {
                return true;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Right == ButtonState.Pressed)
                    {
                        return true;
                    }

                    // Uses the 0.3 threshold of the edge tests, not the 0.05 dead zone of
                    // RightPressedVal. A push of 0.2 gives 0.2 there but false here.
                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.X > 0.3f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Held-right test for one source. Index 0 is the keyboard and PadIndex-1 is the pad slot,
        /// and a negative index returns false.
        /// </summary>
        public bool RightPressed(int PadIndex)
        {
            if (PadIndex < 0)
            {
                return false;
            }

            if (PadIndex == 0)
            {
                if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Right))
                {
                    return true;
                }
            }
            else
            {
                int PI = PadIndex - 1;

                if (GameFrame.CurrentPadState[PI].IsConnected)
                {
                    if (GameFrame.CurrentPadState[PI].DPad.Right == ButtonState.Pressed)
                    {
                        return true;
                    }

                    if (GameFrame.CurrentPadState[PI].ThumbSticks.Left.X > 0.3f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Analog right: the Right key or D-pad gives 1.0, and stick X above 0.05 is returned as
        /// is, so 0.3 returns 0.3.
        /// </summary>
        public float RightPressedVal()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Right))
            {
                return 1.0f;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Right == ButtonState.Pressed)
                    {
                        return 1.0f;
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.X > 0.05f)
                    {
                        return GameFrame.CurrentPadState[i].ThumbSticks.Left.X;
                    }
                }
            }

            return 0.0f;
        }



        /// <summary>
        /// Held-left test over the keyboard and each connected pad, true for stick X below -0.3.
        /// </summary>
        public bool LeftPressed()
        {
            if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Left))
            {
                return true;
            }

            for(int i = 0; i < GameFrame.CurrentPadState.Length; i++)
            {
                if(GameFrame.CurrentPadState[i].IsConnected)
                {
                    if(GameFrame.CurrentPadState[i].DPad.Left == ButtonState.Pressed)
                    {
                        return true;
                    }

                    if(GameFrame.CurrentPadState[i].ThumbSticks.Left.X < -0.3f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Single-source held-left test. It returns false for a negative index or a disconnected
        /// pad.
        /// </summary>
        public bool LeftPressed(int PadIndex)
        {
            if (PadIndex < 0)
            {
                return false;
            }

            if (PadIndex == 0)
            {
                if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Left))
                {
                    return true;
                }
            }
            else
            {
                int PI = PadIndex - 1;

                if (GameFrame.CurrentPadState[PI].IsConnected)
                {
                    if (GameFrame.CurrentPadState[PI].DPad.Left == ButtonState.Pressed)
                    {
                        return true;
                    }

                    if (GameFrame.CurrentPadState[PI].ThumbSticks.Left.X < -0.3f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    
    }
}
