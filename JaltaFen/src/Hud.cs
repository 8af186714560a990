using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameFramework;

namespace JaltaFen
{
    /// <summary>
    /// The race HUD drawn over each local human's view, and the green screens that sit behind the
    /// in-game menus and the loading messages.
    /// </summary>
    public class Hud
    {
        /// <summary>
        /// While true the game holds its updates and pauses the ships' sounds. Nothing in a race
        /// opens a dialog of its own, so it stays false.
        /// </summary>
        public bool DialogActive = false;

        /// <summary>
        /// Large font for the 3-2-1-GO countdown and the score floaters.
        /// </summary>
        public SpriteFont Font321;

        /// <summary>
        /// Text on the green screens: the selected menu line and the newest loading message are
        /// bright, the rest dark.
        /// </summary>
        public Color GreenScreenTextCol = new Color(150, 255, 150);
        public Color GreenScreenDarkTextCol = new Color(60, 140, 60);

        /// <summary>
        /// Loading messages. DrawGreenScreen2 shows them up to its frame, so the last one stays up
        /// once loading is done and the screen fades out.
        /// </summary>
        public string[] TransMessage = {
            "opening race link...",
            "loading course data...",
            "mapping terrain...",
            "seeding water flow...",
            "charging boost cells...",
            "placing racers on the grid...",
            "ready.",
        };

        /// <summary>
        /// Share of each view kept clear at its edges.
        /// </summary>
        float g_Margin = 0.06f;
        /// <summary>
        /// Seconds a racer has to go the wrong way before the warning shows.
        /// </summary>
        float g_WrongWayWarnTime = 1.0f;
        /// <summary>
        /// Height of the ship icon and of the armour and boost bars, in pixels.
        /// </summary>
        int g_IconSize = 64;
        int g_BarWidth = 160;
        int g_BarHeight = 14;

        Color BoostCol = new Color(90, 200, 255);
        Color BarBackCol = new Color(0, 0, 0, 140);

        public void LoadContent()
        {
            Font321 = GameFrame.content.Load<SpriteFont>("Fonts/Font321");
        }

        /// <summary>
        /// Nothing but the skip prompt shows over the intro fly-by; the race panel comes in with
        /// the final cut, when the split screen views start too.
        /// </summary>
        public void Render()
        {
            SpriteBatch Batch = GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch;
            int Width = (int)Game.MenuMan.GetRenderWidth();
            int Height = (int)Game.MenuMan.GetRenderHeight();

            Batch.Begin();
            if (Game.GameMan.RenderWaitTime > Player.WaitTimeFinalCutTime)
            {
                // Only offline races can skip the intro (Player.Update).
                if (!Game.GameMan.NetworkGame)
                {
                    DrawPrompt(new Vector2(Width * 0.5f, Height * (1.0f - g_Margin)), "skip");
                }
            }
            else if (Game.GameMan.IsSplitScreen())
            {
                RenderPlayer(Game.GameMan.Players[0], new Rectangle(0, 0, Width / 2, Height));
                RenderPlayer(Game.GameMan.Players[1], new Rectangle(Width / 2, 0, Width / 2, Height));
            }
            else
            {
                RenderPlayer(Game.GameMan.Players[Game.GameMan.LocalPlayerIndex()], new Rectangle(0, 0, Width, Height));
            }
            Batch.End();
        }

        /// <summary>
        /// Position, lap and time top left, ship icon with armour and boost bottom left, race
        /// messages in the middle of the view.
        /// </summary>
        private void RenderPlayer(Player P, Rectangle View)
        {
            SpriteFont Font = Game.GameMan.InGameText;
            Color Col = Game.MenuMan.HeadColour;
            int NumLaps = Game.GameMan.CurLevelInfo.NumLaps;

            Vector2 Pos = new Vector2(View.X + View.Width * g_Margin, View.Y + View.Height * g_Margin);
            DrawText(Font, Game.MenuMan.PosString[P.RacePosition - 1] + " / " + Game.GameMan.PlayerListForPositions.Count, Pos, Col);
            Pos.Y += Font.LineSpacing;

            if (Game.GameMan.GameType == GameManager.eGameType.eLaps)
            {
                // LapNumber goes one past NumLaps when the last lap is done.
                DrawText(Font, "LAP " + Math.Min(P.LapNumber, NumLaps) + " / " + NumLaps, Pos, Col);
                Pos.Y += Font.LineSpacing;
            }

            // Finishers keep their finishing time, the cumulative time of the last lap (the only
            // one in a sprint).
            float RaceTime = Game.GameMan.RaceTimer.ElapsedMilliseconds;
            if (P.PlayerRaceState == GameManager.eGameState.PostGame)
            {
                int Last = Game.GameMan.GameType == GameManager.eGameType.eSprint ? 0 : NumLaps - 1;
                RaceTime = (float)P.LapTimes[Last].TotalMilliseconds;
            }
            DrawText(Font, "TIME " + Game.MenuMan.GetTimeStringFromFloat(RaceTime), Pos, Col);

            // Damage icon as the shield: armour 2 and up is whole, under 1 is the worst.
            int IconIndex = MathHelper.Clamp(2 - (int)P.ArmourLevel, 0, 2);
            Texture2D Icon = P.Ship.IconTex[IconIndex];
            int IconWidth = Icon.Width * g_IconSize / Icon.Height;
            Rectangle IconRect = new Rectangle((int)(View.X + View.Width * g_Margin),
                (int)(View.Bottom - View.Height * g_Margin) - g_IconSize, IconWidth, g_IconSize);
            Game.MenuMan.FontSpriteBatch.Draw(Icon, IconRect, Color.White);

            // Armour and boost both run from 0 to 3. The armour bar takes the shield's colour band.
            Color ArmourCol = Player.ShieldCols[MathHelper.Clamp((int)P.ArmourLevel, 0, 2)];
            Vector2 LabelPos = new Vector2(IconRect.Right + 10, IconRect.Y);
            int BarX = (int)(LabelPos.X + Font.MeasureString("ARMOUR ").X);
            DrawText(Font, "ARMOUR", LabelPos, Col);
            DrawBar(new Rectangle(BarX, (int)LabelPos.Y + (Font.LineSpacing - g_BarHeight) / 2, g_BarWidth, g_BarHeight), P.ArmourLevel / 3.0f, ArmourCol);
            LabelPos.Y += Font.LineSpacing;
            DrawText(Font, "BOOST", LabelPos, Col);
            DrawBar(new Rectangle(BarX, (int)LabelPos.Y + (Font.LineSpacing - g_BarHeight) / 2, g_BarWidth, g_BarHeight), P.BoostLevel / 3.0f, BoostCol);

            Vector2 Centre = new Vector2(View.X + View.Width * 0.5f, View.Y + View.Height * 0.3f);
            if (P.PlayerRaceState == GameManager.eGameState.BurntOut)
            {
                DrawCentred(Font, "BURNT OUT", Centre, Player.ShieldCols[0]);
            }
            else if (P.PlayerRaceState == GameManager.eGameState.PostGame)
            {
                DrawCentred(Font, "FINISHED " + Game.MenuMan.PosString[P.RacePosition - 1], Centre, Col);
                // The record margins are in milliseconds, positive when the old record was beaten.
                if (P.NewRaceRecord)
                {
                    Centre.Y += Font.LineSpacing;
                    DrawCentred(Font, "NEW RACE RECORD " + RecordMargin(P.NewRaceRecordTimeDiff), Centre, Col);
                }
                if (P.NewLapRecord)
                {
                    Centre.Y += Font.LineSpacing;
                    DrawCentred(Font, "NEW LAP RECORD " + RecordMargin(P.NewLapRecordTimeDiff), Centre, Col);
                }
            }
            else if (P.IsGoingWrongWay && P.GoingWrongWayTimer > g_WrongWayWarnTime && ((int)(P.GoingWrongWayTimer * 4.0f) & 1) == 0)
            {
                DrawCentred(Font, "WRONG WAY", Centre, Player.ShieldCols[0]);
            }

            // Once every human is done, A or B goes on to the results (Player.Update).
            if (P.PadIndex >= 0 && Game.GameMan.AllHumanPlayersFinished() && Game.MenuMan.CurrentScreen.IsHidden)
            {
                DrawPrompt(new Vector2(View.X + View.Width * 0.5f, View.Y + View.Height * 0.6f), "results");
            }
        }

        private string RecordMargin(float Diff)
        {
            if (Diff <= 0)
            {
                return "";
            }
            return Game.MenuMan.GetTimeStringFromFloatSecondsSigned(-Diff * 0.001f);
        }

        private void DrawBar(Rectangle Rect, float Fill, Color Col)
        {
            Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.mWhite, Rect, BarBackCol);
            Rect.Width = (int)(Rect.Width * MathHelper.Clamp(Fill, 0.0f, 1.0f));
            Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.mWhite, Rect, Col);
        }

        /// <summary>
        /// The A button and a word, centred on Pos (which is their bottom edge).
        /// </summary>
        private void DrawPrompt(Vector2 Pos, string Text)
        {
            SpriteFont Font = Game.GameMan.InGameText;
            int Size = Font.LineSpacing;
            float Width = Size + 8 + Font.MeasureString(Text).X;
            Rectangle R = new Rectangle((int)(Pos.X - Width * 0.5f), (int)Pos.Y - Size, Size, Size);
            Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.mAButtonTex, R, Color.White);
            DrawText(Font, Text, new Vector2(R.Right + 8, R.Y), Game.MenuMan.HeadColour);
        }

        private void DrawCentred(SpriteFont Font, string Text, Vector2 Pos, Color Col)
        {
            Pos.X -= Font.MeasureString(Text).X * 0.5f;
            DrawText(Font, Text, Pos, Col);
        }

        /// <summary>
        /// Text with a dark drop shadow so it reads over any part of the scene.
        /// </summary>
        private void DrawText(SpriteFont Font, string Text, Vector2 Pos, Color Col)
        {
            Pos = new Vector2((int)Pos.X, (int)Pos.Y);
            Game.MenuMan.FontSpriteBatch.DrawString(Font, Text, Pos + new Vector2(2, 2), BarBackCol);
            Game.MenuMan.FontSpriteBatch.DrawString(Font, Text, Pos, Col);
        }

        /// <summary>
        /// The green screen behind the in-game menus, over the whole view. Drawn inside the
        /// caller's Begin/End.
        /// </summary>
        public void DrawGreenScreen()
        {
            Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.GreenScreenTex, ScreenRect(), Color.White);
        }

        /// <summary>
        /// The loading screen: the green screen with TransMessage typed out up to line Frame, the
        /// newest line bright, all of it faded by Fade (1 solid, 0 gone). Drawn inside the caller's
        /// Begin/End.
        /// </summary>
        public void DrawGreenScreen2(int Frame, float Fade)
        {
            Rectangle Screen = ScreenRect();
            Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.GreenScreenTex, Screen, Color.White * Fade);

            SpriteFont Font = Game.MenuMan.MenuText;
            Vector2 Pos = new Vector2(Screen.Width * 0.15f, Screen.Height * 0.2f);
            int LastLine = Math.Min(Frame, TransMessage.Length - 1);
            for (int i = 0; i <= LastLine; i++)
            {
                Color Col = (i == LastLine) ? GreenScreenTextCol : GreenScreenDarkTextCol;
                Game.MenuMan.FontSpriteBatch.DrawString(Font, TransMessage[i], Pos, Col * Fade);
                Pos.Y += Font.LineSpacing;
            }
        }

        private Rectangle ScreenRect()
        {
            return new Rectangle(0, 0, (int)Game.MenuMan.GetRenderWidth(), (int)Game.MenuMan.GetRenderHeight());
        }
    }
}
