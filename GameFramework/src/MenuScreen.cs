/*
 * Defines one menu screen: its title, ordered items, optional background, and the screen that back
 * input returns to. mUpdateFunc and mRenderFunc start out as DefaultUpdate and DefaultRender.
 * DefaultUpdate reads gamepad or keyboard input from GameFrame's current and last states and runs
 * the selected items' callbacks. It moves the selection and scroll position through the shared
 * FrameworkMenuMan, and on back it switches that manager's CurrentScreen. DefaultRender draws the
 * background, a window of at most fifteen items with a scrollbar, and the game version. Several
 * steps read the manager's CurrentScreen rather than this instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using GameFramework;

namespace GameFramework
{
    public class MenuScreen
    {

        public string Title;

        /// <summary>
        /// Order matters: the render windows over this list by index, and returning to this screen
        /// selects item 0. Selection is a flag per item, and the callbacks of every selected item
        /// run, not just the first.
        /// </summary>
        public List<MenuItem> Items = new List<MenuItem>();

        /// <summary>
        /// While true, DefaultUpdate ignores all input and DefaultRender draws nothing, not even
        /// the background.
        /// </summary>
        public bool IsHidden;

        /// <summary>
        /// Optional; when null no background is drawn.
        /// </summary>
        public Texture2D mBackTex;
        /// <summary>
        /// Replaceable per screen; mCommonRenderFunc also starts as DefaultRender.
        /// </summary>
        public UpdateScreenFunc mUpdateFunc;
        public RenderScreenFunc mRenderFunc;
        public CommonRenderScreenFunc mCommonRenderFunc;

        /// <summary>
        /// Target of the back action (B, Backspace or Escape); null makes back do nothing while
        /// this screen is current.
        /// </summary>
        public MenuScreen mScreenToReturnTo;
        public MenuScreen mScreenToContinueTo;

        /// <summary>
        /// DefaultRender reads this from the manager's current screen and halves it; only the X
        /// part moves the list, so an X of 40 starts the rows at 300 + 20 + 30 = 350.
        /// </summary>
        public Vector2 mFrameOffset = new Vector2(0, 0);
        /// <summary>
        /// Added unhalved to the list start position, shifting both the rows and the scrollbar's
        /// top.
        /// </summary>
        public Vector2 mTextOffset = new Vector2(0, 0);

        public Vector3 mCamPos = Vector3.Zero;
        public Vector3 mCamTarget = Vector3.Zero;

        public bool ClearScreen = true;


        /// <summary>
        /// PadIndex 0 means keyboard, n &gt; 0 means gamepad state index n-1, and a negative value
        /// makes DefaultUpdate do nothing.
        /// </summary>
        public delegate void UpdateScreenFunc(int PadIndex);
        public delegate void RenderScreenFunc();
        public delegate void CommonRenderScreenFunc();

        public MenuScreen( string sTitle, Texture2D BackTex , MenuScreen ReturnScreen  )
        {
            Title = sTitle;
            IsHidden = false;
            mBackTex = BackTex;
            mScreenToReturnTo = ReturnScreen;
            mScreenToContinueTo = null;

            mUpdateFunc = new UpdateScreenFunc(DefaultUpdate);
            mRenderFunc = new RenderScreenFunc(DefaultRender);
            mCommonRenderFunc = new CommonRenderScreenFunc(DefaultRender);
        }

        public void DefaultUpdate(int PadIndex)
        {

            // A negative pad index, an open system Guide overlay or a hidden screen skips every
            // handler, including items' UpdateFunction.
            if( PadIndex < 0 )
            {
                return;
            }

            if( Guide.IsVisible )
            {
                return;
            }

            if( IsHidden )
            {
                return;
            }

            // The index is shifted by one because 0 is the keyboard, so PadIndex 1 reads
            // CurrentPadState[0]. Each action compares the current state with the last one, so it
            // fires once on the press frame, not every held frame.
            if(PadIndex > 0)
            {
                int LocalPadIndex = PadIndex-1;

                if(GameFrame.CurrentPadState[LocalPadIndex].Buttons.A == ButtonState.Pressed && GameFrame.LastPadState[LocalPadIndex].Buttons.A == ButtonState.Released)
                {


                    // Stored in PadIndex form: pad state n-1 is recorded as n, and the keyboard as
                    // 0.
                    GameFrame.BaseGame().FrameworkMenuMan.mLastMenuController = LocalPadIndex + 1;

                    //scan for a valid function..
                    foreach( MenuItem Item in this.Items )
                    {
                        // Every selected item's SelectedFunction runs, and it receives the
                        // unshifted PadIndex.
                        if( Item.IsSelected )
                        {
                            if( Item.SelectedFunction != null )
                                Item.SelectedFunction(PadIndex);
                        }
                    }
                }

                if(GameFrame.CurrentPadState[LocalPadIndex ].Buttons.B == ButtonState.Pressed && GameFrame.LastPadState[LocalPadIndex].Buttons.B == ButtonState.Released)
                {
                    if( GameFrame.LastPadState[LocalPadIndex ].Buttons.B == ButtonState.Released )
                    {
                        GameFrame.BaseGame().FrameworkMenuMan.mLastMenuController = LocalPadIndex + 1;

                        // Back acts on the manager's CurrentScreen, not necessarily this instance.
                        // All of its items are deselected, it is replaced by its return screen,
                        // and that screen's first item becomes selected if it has any.
                        if(GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mScreenToReturnTo != null)
                        {
                            foreach( MenuItem Item in GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items )
                            {
                                Item.IsSelected = false;
                            }
                            GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen = GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mScreenToReturnTo;
                            if( GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items != null && GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items.Count > 0)
                                GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items[0].IsSelected = true;
    
                        }
                    }
                }

                // The stick counts as a press only when Y crosses below -0.5 this frame. For
                // example, last -0.3 and now -0.7 moves one step down, while a stick held at -0.7
                // moves nothing further.
                if( (GameFrame.CurrentPadState[LocalPadIndex].DPad.Down == ButtonState.Pressed && GameFrame.LastPadState[LocalPadIndex].DPad.Down == ButtonState.Released ) ||
                    ( GameFrame.CurrentPadState[LocalPadIndex].ThumbSticks.Left.Y < -0.5f && GameFrame.LastPadState[LocalPadIndex].ThumbSticks.Left.Y > -0.5f) )
                {
                    GameFrame.BaseGame().FrameworkMenuMan.MoveSelection(1);
                }

                // While Down is held, ScrollPos grows by elapsed seconds, so holding for half a
                // second adds 0.5; Up below subtracts in the same way.
                if( (GameFrame.CurrentPadState[LocalPadIndex].DPad.Down == ButtonState.Pressed || GameFrame.CurrentPadState[LocalPadIndex].ThumbSticks.Left.Y < -0.5f) )
                {
                    GameFrame.BaseGame().FrameworkMenuMan.ScrollPos += (float)GameFrame.CurrentGameTime.ElapsedGameTime.TotalSeconds;
                }

                if( (GameFrame.CurrentPadState[LocalPadIndex].DPad.Up == ButtonState.Pressed && GameFrame.LastPadState[LocalPadIndex].DPad.Up == ButtonState.Released) ||
                    (GameFrame.CurrentPadState[LocalPadIndex].ThumbSticks.Left.Y > 0.5f && GameFrame.LastPadState[LocalPadIndex].ThumbSticks.Left.Y < 0.5f))
                {
                    GameFrame.BaseGame().FrameworkMenuMan.MoveSelection(-1);
                }

                if( (GameFrame.CurrentPadState[LocalPadIndex].DPad.Up == ButtonState.Pressed || GameFrame.CurrentPadState[LocalPadIndex].ThumbSticks.Left.Y  > 0.5f) )
                {
                    GameFrame.BaseGame().FrameworkMenuMan.ScrollPos -= (float)GameFrame.CurrentGameTime.ElapsedGameTime.TotalSeconds;
                }
            }

            // call any menu item functions here.
            foreach( MenuItem Item in this.Items )
            {
                // This runs for the keyboard index too, after any gamepad handling above, for each
                // item selected at this point.
                if( Item.IsSelected )
                {
                    if( Item.UpdateFunction != null )
                        Item.UpdateFunction(PadIndex);
                }
            }

            //update the keyboard menu
            if(PadIndex == 0)
            {
                // select: Enter is the keyboard's A
                if( GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Enter) && GameFrame.LastKeyboardState.IsKeyUp(Keys.Enter) )
                {
                    // Keyboard input is recorded as controller 0, matching PadIndex 0.
                    GameFrame.BaseGame().FrameworkMenuMan.mLastMenuController = 0;
                    foreach( MenuItem Item in this.Items )
                    {
                        if( Item.IsSelected && Item.SelectedFunction != null )
                            Item.SelectedFunction(PadIndex);
                    }
                }
                // back
                if( (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Back) && GameFrame.LastKeyboardState.IsKeyUp(Keys.Back)) ||
                    (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Escape) && GameFrame.LastKeyboardState.IsKeyUp(Keys.Escape)) )
                {
                    // Same back step as the B button, including selecting the return screen's
                    // first item.
                    if( GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mScreenToReturnTo != null )
                    {
                        GameFrame.BaseGame().FrameworkMenuMan.mLastMenuController = 0;
                        foreach( MenuItem Item in GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items )
                        {
                            Item.IsSelected = false;
                        }
                        GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen = GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mScreenToReturnTo;
                        if(GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items != null && GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items.Count > 0)
                            GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.Items[0].IsSelected = true;
                          
                    }
 
                }
              // next entry 
              if( (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Down) && GameFrame.LastKeyboardState.IsKeyUp(Keys.Down)) || 
                    ( GameFrame.CurrentKeyboardState.IsKeyDown(Keys.S) && GameFrame.LastKeyboardState.IsKeyUp(Keys.S) ) )
                {
                    GameFrame.BaseGame().FrameworkMenuMan.MoveSelection(1);
                }

                if( GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Down) || GameFrame.CurrentKeyboardState.IsKeyDown(Keys.S))
                {
                    GameFrame.BaseGame().FrameworkMenuMan.ScrollPos += (float)GameFrame.CurrentGameTime.ElapsedGameTime.TotalSeconds;
                }

                //previous entry
                if( (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Up) && GameFrame.LastKeyboardState.IsKeyUp(Keys.Up)) || 
                    ( GameFrame.CurrentKeyboardState.IsKeyDown(Keys.W) && GameFrame.LastKeyboardState.IsKeyUp(Keys.W) ) )
                {
                    GameFrame.BaseGame().FrameworkMenuMan.MoveSelection(-1);
                
                    GameFrame.BaseGame().FrameworkMenuMan.ScrollPos += (float)GameFrame.CurrentGameTime.ElapsedGameTime.TotalSeconds;
                }

                if( GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Up) || GameFrame.CurrentKeyboardState.IsKeyDown(Keys.W) )
                {
                    GameFrame.BaseGame().FrameworkMenuMan.ScrollPos -= (float)GameFrame.CurrentGameTime.ElapsedGameTime.TotalSeconds;
                }


                // Escape also ran the back step above this frame, so this checks whichever screen
                // is current after that switch. If that screen is hidden, it is shown again and
                // rumble is stopped through FrameworkGameMan.
                if(GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Escape) && GameFrame.LastKeyboardState.IsKeyUp(Keys.Escape) )
                {

                    if( GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.IsHidden == true )
                    {
                        GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.IsHidden = false;
                        GameFrame.BaseGame().FrameworkGameMan.StopRumble();
                    }
          
                }
            }

        }

        public void DefaultRender()
        {

            if( this.IsHidden )
            {
                return;
            }

            Rectangle Area = new Rectangle();
            Color col;

            // The background is stretched over the scaled render size in its own Begin/End pair,
            // before the batch that draws the list.
            if(mBackTex != null)
            {
                col = Color.White;
                Area.X = 0;
                Area.Y = 0;
                Area.Width = (int)(GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth());
                Area.Height = (int)(GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight());

                GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.Begin();
                GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.Draw(mBackTex,Area,col);
                GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.End();
            }

            Area.X = (int)( 300 + GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mFrameOffset.X*0.5f );
            Area.Y = (int)(100+GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mFrameOffset.Y * 0.5f);
            Area.Width = 500;
            Area.Height = 500;

        
            GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.Begin();

            Vector2 curPos = new Vector2();
            // The list starts 30 pixels right of the frame's X at a fixed Y of 120, then
            // mTextOffset shifts it.
            curPos.X = Area.X + 30;
            curPos.Y = 120;

            Vector2 origin = new Vector2();
            origin.X = 0;
            origin.Y = 0;

            Vector2 SizeVec = new Vector2();
            SizeVec.X = 0;

            SizeVec = GameFrame.BaseGame().FrameworkMenuMan.MenuTitleText.MeasureString( GameFrame.BaseGame().FrameworkMenuMan.GetSafeString(GameFrame.BaseGame().FrameworkMenuMan.MenuTitleText, Title.ToUpper()));

            Vector2 TextPos = curPos;
            TextPos.X = TextPos.X + GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mTextOffset.X;
            TextPos.Y = TextPos.Y + GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mTextOffset.Y;


            curPos.X = curPos.X + GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mTextOffset.X;
            curPos.Y = curPos.Y + GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen.mTextOffset.Y;

            int TotalItems = Items.Count;
            int CurrentSelection = GameFrame.BaseGame().FrameworkMenuMan.GetCurrentSelection();
            

            int Skip = 0;
            int MaxItemsOnList = 15;
            int Rendered = 0;

            // Keeps the selection as the last visible row once it passes row 15. For example,
            // selection 20 gives Skip 6, so items 6 to 20 are drawn.
            if( CurrentSelection >= MaxItemsOnList )
            {
                Skip = CurrentSelection - MaxItemsOnList + 1;
            }

            // With more than fifteen entries, a scrollbar box is drawn with a height of
            // 15/TotalItems of the list height. With 30 entries and a 20-pixel LineSpacing the
            // list is 300 pixels tall and the bar is 150, moved down by Skip/TotalItems of the
            // list height.
            if( TotalItems > MaxItemsOnList )
            {
                // With a 1280-pixel render width, ScrollBarX is 870 and Area.X becomes 870 + 100 +
                // 16 = 986. A 20-pixel LineSpacing then makes the bar 16 wide and moves it 2
                // pixels right, to 988.
                float ScrollBarX = (GameFrame.BaseGame().FrameworkMenuMan.GetRenderWidth()*0.5f) + 230;
                float ScrollBarInset = 20;

                Color ScrollBarColour = new Color(181,178,150,150);

                Area.Width = GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing;
                Area.Height = (GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing) * MaxItemsOnList;
                Area.X = (int)(ScrollBarX + (ScrollBarInset * 5) + 20 - 4);
                Area.Y = (int)(curPos.Y);
                Area.Width = (int)(Area.Width * 0.8f);
                Area.Height = (int)((float)Area.Height * MaxItemsOnList / TotalItems);
                Area.X = Area.X + (int)(Area.Width/8f);
                float Factor = ((float)Skip/(float)TotalItems);
                Area.Y = Area.Y +  ( (int)(Factor * (GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing * MaxItemsOnList)));
                GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.Draw(GameFrame.BaseGame().FrameworkMenuMan.mWhite, Area, ScrollBarColour);

 
            }

            



            // The row step is three quarters of the font's LineSpacing, so a LineSpacing of 20
            // gives 15 pixels per drawn row.
            float Scale = (float)GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing * 0.75f;

            for( int i = 0 ; i < Items.Count ; i++ )
            {

                MenuItem Item = Items[i];

                // Skip and the 15-row limit count items whether or not Render is set, so an item
                // with Render false uses a row slot but adds no vertical space.
                if(Skip > 0)
                {
                    --Skip;
                }
                else
                {
                    if(Rendered < MaxItemsOnList)
                    {
                        ++Rendered;

                        if(Item.Render)
                        {
          

                            SizeVec = GameFrame.BaseGame().FrameworkMenuMan.MenuText.MeasureString( Item.Description);

                            Vector2 itemPos = curPos;
                            // The selected row is raised by 0.15 of the row step (2.25 pixels at a
                            // 15-pixel step) and drawn full size in HeadColour. Other rows use 0.8
                            // scale in DeSelColour, and both are lowercased.
                            if(Item.IsSelected)
                            {
                                itemPos.Y = itemPos.Y - (0.15f*Scale);
                                GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.DrawString(GameFrame.BaseGame().FrameworkMenuMan.MenuText, Item.Description.ToLower(), itemPos, GameFrame.BaseGame().FrameworkMenuMan.HeadColour,0.0f,origin,1.0f,SpriteEffects.None,0.0f);
                            }
                            else
                            {
                                GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.DrawString(GameFrame.BaseGame().FrameworkMenuMan.MenuText, Item.Description.ToLower(), itemPos, GameFrame.BaseGame().FrameworkMenuMan.DeSelColour,0.0f,origin,0.8f,SpriteEffects.None,0.0f);
                            }

                       
                            curPos.Y = curPos.Y + Scale;
 

                        }

                    }
    


                }
            }

            // The version text is measured at full size and halved because it is drawn at 0.5
            // scale. It is placed 10 pixels in from the bottom-right corner of the unscaled render
            // size, then moved 100 pixels left and 50 up.
            SizeVec = GameFrame.BaseGame().FrameworkMenuMan.MenuText.MeasureString(GameFrame.GameVersion.ToString());
            SizeVec.X = SizeVec.X * 0.5f;
            curPos.X = GameFrame.BaseGame().FrameworkMenuMan.GetRenderWidth() - 10 - SizeVec.X;
            curPos.Y = GameFrame.BaseGame().FrameworkMenuMan.GetRenderHeight()-10-(SizeVec.Y*0.5f);

            curPos.X = curPos.X - 100;
            curPos.Y = curPos.Y - 50;
            GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.DrawString(GameFrame.BaseGame().FrameworkMenuMan.MenuText, GameFrame.GameVersion.ToString(), curPos, GameFrame.BaseGame().FrameworkMenuMan.DeSelColour, 0.0f, origin, 0.5f, SpriteEffects.None, 0.0f);

            // Closes the batch opened before the scrollbar, which holds the scrollbar, the rows
            // and the version text.
            GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.End();

        }


    }

}
