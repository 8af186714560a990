/*
 * Draws two single-player menu screens into the shared FontSpriteBatch. SPRenderPhase1 is a tier
 * list and SPRenderPhase3 is a race or ship detail view; both are laid out as a top bar, a left
 * column and a center panel built from fixed pixel offsets and MaxScreenHeight. Before drawing
 * tier data, both compare PRecord.name with the selected pad's player name and, on a mismatch,
 * reload the record and call UpdateTiers. SPRenderPhase3 branches on ActualSPRenderState and also
 * advances RaceLapSwitchTimer, which flips ShowRace so the record rows alternate between race and
 * lap times across calls. drawStringInRectangle splits text into equal chunks using assumed glyph
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameFramework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        /// <summary>
        /// Besides drawing, this changes state on every call: it advances RaceLapSwitchTimer, may
        /// toggle ShowRace, and may clear and reload PRecord and the tiers.
        /// </summary>
        private void SPRenderPhase3()
        {
            // Layout constants in pixels, shared with the same values in SPRenderPhase1 so both
            // screens line up.
            int Border = 5;
            int Spacing = 5;
            int LeftStart = 35;
            int TopStart = 5;
            // New Colours
            Color TextSelected = new Color(0.3f, 0.7f, 0.4f, 0.7f);
            Color TextDeSelected = Game.MenuMan.DeSelColour;
            Color TextHeadline = Game.MenuMan.HeadColour;
            //Top rectangle
            Rectangle TopRect = new Rectangle(LeftStart, TopStart, 690, 40);
            // With TopStart 5, Border 5 and a 40-pixel top bar, the column starts at Y 50 and is
            // MaxScreenHeight - 45 tall.
            Rectangle LeftRect = new Rectangle(TopRect.X, TopRect.Y + Border + TopRect.Height, 200, MaxScreenHeight - (Border + TopRect.Height));
            // Center X is 35 + 200 + 5 = 240 and width is 690 - 200 - 5 = 485, so its right edge
            // meets the top bar's right edge at 725.
            Rectangle CenterRect = new Rectangle(LeftRect.X + LeftRect.Width + Spacing, TopRect.Y + Border + TopRect.Height, TopRect.Width - LeftRect.Width - Spacing, LeftRect.Height);
            // Draw Background
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[6], TopRect, backgroundColor);
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[7], LeftRect, backgroundColor);
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[8], CenterRect, backgroundColor);

            // State in top Rectangle
            string PlayerName = "Single Player: " + GetNameForPadIndex(SelectedPadIndex - 1);
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, PlayerName, new Vector2(TopRect.X + 25, TopRect.Y + 7), TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);


            // STATS in CenterRect
            List<HighScoreTableEntry> WC = Game.GameMan.HST().GetListFor(CurRaceSelection.RaceID);
            // Anchors the stats block near the panel bottom: four half-scale lines plus 16 pixels
            // above it. For example, with LineSpacing 30 that is 60 + 16 = 76 pixels up.
            Vector2 TopStatRect = new Vector2(CenterRect.X + 16, CenterRect.Y + CenterRect.Height - 4 * Game.MenuMan.MenuText.LineSpacing*0.5f - 16f);

            bool curRaceViewed = ShowRace;
            // A missing list or a single entry cannot show a lap record, so the race view is
            // forced regardless of ShowRace.
            if (WC == null || WC.Count==1)
            {
                curRaceViewed = true;
            }
            int WC_Index = 0;
            // Entry 0 is shown under the RACE header and entry 1 under LAP.
            if (!curRaceViewed)
            {
                WC_Index = 1;
            }

            if (ActualSPRenderState == SPRenderStates.MAP)
            {
                if(curRaceViewed)
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "RACE:", TopStatRect, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                else
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "LAP:", TopStatRect, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
            }
            // The cursor moves down even outside MAP, keeping the row positions the same for every
            // state.
            TopStatRect.Y += Game.MenuMan.MenuText.LineSpacing * 0.5f;

            // ShowRace flips once the accumulated time passes 2.5, in whatever units
            // ElapsedGameTime returns. curRaceViewed was read earlier, so a flip only takes effect
            // on the next call.
            RaceLapSwitchTimer += Game.GameMan.ElapsedGameTime();
            if (RaceLapSwitchTimer > (5.0f * 0.5f))
            {
                ShowRace = !ShowRace;
                RaceLapSwitchTimer = 0.0f;
            }
            if (ActualSPRenderState == SPRenderStates.MAP)
            {
                // This bound check also covers an empty list and the lap view when only one entry
                // exists; the dash placeholder is drawn instead.
                if (WC != null && WC_Index < WC.Count)
                {
                    string World = "WR: ";
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, World, TopStatRect, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                    Vector2 WCStatOffset = TopStatRect;
                    // The time and name columns are offset cumulatively, so the name lands at
                    // Res_TimeOffset + Res_NameOffset from the label.
                    WCStatOffset.X += Res_TimeOffset;
                    World = GetTimeStringFromFloat(WC[WC_Index].Time);
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, World, WCStatOffset, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                    WCStatOffset.X += Res_NameOffset;
                    World = WC[WC_Index].PlayerName;
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, World, WCStatOffset, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

                    // Scales the ship picture to Res_CraftHeight while keeping its aspect ratio.
                    // Multiplying before the integer divide keeps precision; for a 200x100 texture
                    // and a height of 20, the width is 200*20/100 = 40.
                    int width = PictureShip[WC[WC_Index].ShipUsed].Width * Res_CraftHeight / PictureShip[WC[WC_Index].ShipUsed].Height;
                    Rectangle CraftRect = new Rectangle((int)WCStatOffset.X + Res_CraftOffset, (int)WCStatOffset.Y, width, Res_CraftHeight);
                    Game.MenuMan.FontSpriteBatch.Draw(PictureShip[WC[WC_Index].ShipUsed], CraftRect, Color.White);
                }
                else
                {
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "WR: -:--:--", TopStatRect, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                }
                TopStatRect.Y += MenuText.LineSpacing * 0.5f;
            }
            // The record is cleared, reloaded for the selected player, and UpdateTiers runs after
            // it. The PB row and medals drawn below therefore already reflect the new player in
            // this same call.
            if (Game.GameMan.PRecord.name != GetNameForPadIndex(SelectedPadIndex - 1))
            {
                Game.GameMan.PRecord.Clear();
                Game.GameMan.PRecord.LoadPR(false, GetNameForPadIndex(SelectedPadIndex - 1));
                UpdateTiers();
            }
            if (ActualSPRenderState == SPRenderStates.MAP)
            {
                HighScoreTableEntry Entry;
                // Mirrors the world-record choice, using the whole-race entry or the best-lap
                // entry.
                if (curRaceViewed)
                    Entry = Game.GameMan.PRecord.GetEntryFor(CurRaceSelection.RaceID);
                else
                    Entry = Game.GameMan.PRecord.GetBestLapEntryFor(CurRaceSelection.RaceID);

                if (Entry != null)
                {
                    string World = "PB: ";
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, World, TopStatRect, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                    Vector2 WCStatOffset = TopStatRect;
                    WCStatOffset.X += Res_TimeOffset;
                    World = GetTimeStringFromFloat(Entry.Time);
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, World, WCStatOffset, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                    WCStatOffset.X += Res_NameOffset;
                    World = Entry.PlayerName;
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, World, WCStatOffset, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

                    int width = PictureShip[Entry.ShipUsed].Width * Res_CraftHeight / PictureShip[Entry.ShipUsed].Height;
                    Rectangle CraftRect = new Rectangle((int)WCStatOffset.X + Res_CraftOffset, (int)WCStatOffset.Y, width, Res_CraftHeight);
                    Game.MenuMan.FontSpriteBatch.Draw(PictureShip[Entry.ShipUsed], CraftRect, Color.White);
                }
                else
                {
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "PB: -:--:--", TopStatRect, TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                }
            }

            if (ActualSPRenderState == SPRenderStates.MAP)
            {
                // BaseRects
                for (int i = 0; i < ListofTiers[TierSelected].getNumRaces(); i++)
                {
                    // Casting both sides to object forces a reference comparison, so only the
                    // exact selected race instance is highlighted, even if the type defines its
                    // own ==.
                    if ((object)ListofTiers[TierSelected].getRace(i) == (object)CurRaceSelection)
                        FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Race " + (i + 1), new Vector2(LeftRect.X + 10, LeftRect.Y + 25 + 50 * i), TextHeadline, 0.0f, Vector2.Zero, 0.65f, SpriteEffects.None, 0f);
                    else
                        FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Race " + (i + 1), new Vector2(LeftRect.X + 10, LeftRect.Y + 25 + 50 * i), TextDeSelected, 0.0f, Vector2.Zero, 0.65f, SpriteEffects.None, 0f);

                    // Each 100x100 medal sits against the column's right edge, starting 10 pixels
                    // above its row. Because rows are only 50 apart, neighbouring medal areas
                    // overlap.
                    Rectangle MedalRect = new Rectangle(LeftRect.Width + LeftRect.X - 100, LeftRect.Y - 10 + 50 * i, 100, 100);
                    // 3 draws gold, 2 silver and 1 bronze; any other value draws the empty medal.
                    if (ListofTiers[TierSelected].getRace(i).MedalAwarded == 3)
                        Game.MenuMan.FontSpriteBatch.Draw(MedalGold, MedalRect, Color.White);
                    else if (ListofTiers[TierSelected].getRace(i).MedalAwarded == 2)
                        Game.MenuMan.FontSpriteBatch.Draw(MedalSilver, MedalRect, Color.White);
                    else if (ListofTiers[TierSelected].getRace(i).MedalAwarded == 1)
                        Game.MenuMan.FontSpriteBatch.Draw(MedalBronze, MedalRect, Color.White);
                    else
                        Game.MenuMan.FontSpriteBatch.Draw(MedalNone, MedalRect, Color.White);
                }
            }
            else if (ActualSPRenderState == SPRenderStates.SHIPCHOICE || ActualSPRenderState == SPRenderStates.COLOURCHOICE )
            {
                // Total horizontal margin around the ship picture, split 48 pixels per side.
                int CraftMargin = 96;
                // Get first pad index that is in game
                int PadIndex = 0;
                // Uses the first pad that is in game, or pad 0 if none is. The ship data therefore
                // comes from that MenuPlayers entry, not from SelectedPadIndex.
                for (int i = 0; i < MenuPlayers.Length; i++)
                {
                    if (Game.GameMan.IsInGame(i))
                    {
                        PadIndex = i;
                        break;
                    }
                }
                Ship PlayerShip = Game.GameMan.PlayerShips[MenuPlayers[PadIndex].getShipModel()];

                Vector2 TopStatRect2 = new Vector2(CenterRect.X + 16, 60);
                FontSpriteBatch.DrawString(Game.MenuMan.MenuText, PlayerShip.Name, TopStatRect2, TextHeadline, 0.0f, Vector2.Zero, 0.65f, SpriteEffects.None, 0f);

                // The stat rows sit five half-lines plus 20 pixels above the panel bottom.
                TopStatRect2 = new Vector2(CenterRect.X + 16, CenterRect.Y + CenterRect.Height - 5 * Game.MenuMan.MenuText.LineSpacing * 0.5f - 20f);

                // The star box is a square two pixels smaller than a half-scale line, shifted
                // StarOffsetX right of the labels and 4 pixels down.
                Rectangle StarRect = new Rectangle((int)TopStatRect2.X + StarOffsetX, (int)TopStatRect2.Y + 4, (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f)-2, (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f)-2);

                Rectangle DynStarRect = new Rectangle();
                Vector2 DrawStarsOffset = new Vector2(TopStatRect2.X, TopStatRect2.Y);

                DynStarRect = StarRect;
                // X advances before each draw, so the first star sits one step right of
                // StarRect.X. Rating 0 draws no stars.
                for (int i = 0; i < PlayerShip.SpeedRating; i++)
                {
                    DynStarRect.X += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                    FontSpriteBatch.Draw(StarIcon, DynStarRect, Color.White);
                }
                // Each StarRect.Y step moves to the next label row, in the order Speed, Boost,
                // Armor, Agility. Agility uses HandlingRating.
                StarRect.Y += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                FontSpriteBatch.DrawString(MenuText, "Speed:", DrawStarsOffset, DeSelColour, 0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                DrawStarsOffset.Y += MenuText.LineSpacing * 0.5f;
                FontSpriteBatch.DrawString(MenuText, "Boost:", DrawStarsOffset, DeSelColour, 0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

                DrawStarsOffset.Y += MenuText.LineSpacing * 0.5f;
                FontSpriteBatch.DrawString(MenuText, "Armor:", DrawStarsOffset, DeSelColour, 0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                DrawStarsOffset.Y += MenuText.LineSpacing * 0.5f;
                FontSpriteBatch.DrawString(MenuText, "Agility:", DrawStarsOffset, DeSelColour, 0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

                DrawStarsOffset.Y += MenuText.LineSpacing * 0.5f;
                DynStarRect = StarRect;
                for (int i = 0; i < PlayerShip.BoostRating; i++)
                {
                    DynStarRect.X += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                    FontSpriteBatch.Draw(StarIcon, DynStarRect, Color.White);
                }

                StarRect.Y += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                DynStarRect = StarRect;
                for (int i = 0; i < PlayerShip.ArmorRating; i++)
                {
                    DynStarRect.X += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                    FontSpriteBatch.Draw(StarIcon, DynStarRect, Color.White);
                }
                StarRect.Y += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                DynStarRect = StarRect;
                for (int i = 0; i < PlayerShip.HandlingRating; i++)
                {
                    DynStarRect.X += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);
                    FontSpriteBatch.Draw(StarIcon, DynStarRect, Color.White);
                }

                StarRect.Y += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);

                // Scales the picture to the available width (200 - 96 = 104) while keeping its
                // aspect ratio. For example, a 256x128 texture gives a height of 128*104/256 = 52.
                int height = (int)(((PictureShip[MenuPlayers[PadIndex].getShipModel()].Height * ((float)(LeftRect.Width) - (float)CraftMargin) / (float)PictureShip[MenuPlayers[PadIndex].getShipModel()].Width)));
                // Subtracting (height - 100)/2 centers the picture on a 100-pixel band. With
                // height 52, Y becomes LeftRect.Y + 5 + 24.
                Rectangle CraftRect = new Rectangle(LeftRect.X + CraftMargin / 2, LeftRect.Y + 5 - (height - 100) / 2, LeftRect.Width - CraftMargin, height);
                Game.MenuMan.FontSpriteBatch.Draw(PictureShip[MenuPlayers[PadIndex].getShipModel()], CraftRect, Color.White);

                // Draw Left/Right Arrows
                Rectangle ArrowRect = new Rectangle(CraftRect.X - 32, 88, 32, 32);
                // The arrows move from the ship row (Y 88) to the swatch row (Y 188). Their
                // 32-pixel center at 204 matches the 20-pixel swatches starting at Y 194.
                if (ActualSPRenderState == SPRenderStates.COLOURCHOICE)
                    ArrowRect.Y += 100;
                Game.MenuMan.FontSpriteBatch.Draw(LeftArrow, ArrowRect, TextSelected);
                // Adding the craft width plus 32 places the right arrow starting exactly at the
                // craft picture's right edge.
                ArrowRect.X = ArrowRect.X + CraftRect.Width + 32;
                Game.MenuMan.FontSpriteBatch.Draw(RightArrow, ArrowRect, TextSelected);

                int NumOfColorOptions = MaxColours[(MenuPlayers[PadIndex].shipModel)];
                Rectangle Colour_Choice = new Rectangle(LeftRect.X + LeftRect.Width / 2, 194, 20, 20);
                // Swatches are 20 pixels wide on a 26-pixel pitch, so this shifts left by half
                // their total pitch. For 4 colours, center 135 gives a start of 135 - 52 + 4 = 87,
                // with swatches at 87, 113, 139 and 165.
                Colour_Choice.X -= NumOfColorOptions * 26 / 2;
                Colour_Choice.X += 4;
                for (int i = 0; i < NumOfColorOptions; i++)
                {
                    // The inner rectangle is inset 3 pixels per side (14x14) and filled with the
                    // ship colour. The outer 20x20 frame stays visible as a border that highlights
                    // the current ColourChoice.
                    Rectangle innerColourRect = Colour_Choice;
                    innerColourRect.X += 3;
                    innerColourRect.Y += 3;
                    innerColourRect.Width -= 6;
                    innerColourRect.Height -= 6;

                    if (i == (MenuPlayers[PadIndex].ColourChoice))
                        Game.MenuMan.FontSpriteBatch.Draw(mWhite, Colour_Choice, TextHeadline);
                    else
                        Game.MenuMan.FontSpriteBatch.Draw(mWhite, Colour_Choice, TextDeSelected);
                    Game.MenuMan.FontSpriteBatch.Draw(mWhite, innerColourRect, Game.GameMan.PlayerShips[MenuPlayers[PadIndex].getShipModel()].Colours[i]);

                    Colour_Choice.X += 26;
                }
                Texture2D MapImage = CurRaceSelection.GetMapTexture();
                // Scales the map to the column width. The extra 32 pixels in YHeight leave a gap
                // between the map and the column bottom.
                float XScaleFactor = (float)LeftRect.Width / (float)(MapImage.Width);

                int YHeight = ((int)(MapImage.Height * XScaleFactor)) + 32;
                drawMap(LeftRect.X, LeftRect.Y + LeftRect.Height - YHeight, (int)(MapImage.Width * XScaleFactor), (int)(MapImage.Height * XScaleFactor), TextSelected, MapImage);
            }

            if (ActualSPRenderState == SPRenderStates.MAP)
            {
                // Mapview
                Texture2D MapImage = CurRaceSelection.GetMapTexture();
                // Centers the scaled map vertically in the center panel, then raises it a further
                // 36 pixels when it is drawn.
                int SpecialOffsetY = (CenterRect.Height - (int)(MapImage.Height * MapScale)) / 2;
                drawMap(CenterRect.X, CenterRect.Y + SpecialOffsetY - 36, (int)(MapImage.Width * MapScale), (int)(MapImage.Height * MapScale), TextSelected, MapImage);
            }
        }
        private void drawStringInRectangle(SpriteFont spriteFont, string text, Vector2 position, float width, float height, Color color, float rotation,
                               Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            // These fixed sizes stand in for glyph measurement; CharacterHeight is used as the line
            // step.
            float CharacterWidth = 8f;
            float CharacterHeight = 15;
            // Lines is the estimated text width divided by the box width, and may be fractional;
            // each drawn chunk holds Length / Lines characters (the whole text when under one
            // line). The loop draws the whole lines; a fractional remainder is one partial line,
            // drawn after the loop.
            float Lines = CharacterWidth * text.Length / width;
            string NewText = text.Substring(0, Math.Min(text.Length, (int)(text.Length / (Lines))));

            // Example: a 40-character text with width 100 gives Lines = 3.2 and chunks of
            // (int)(40/3.2) = 12. The loop draws characters 0-11, 12-23 and 24-35, and the
            // remaining 4 are drawn after it. Every line, the first included, is moved down by
            // CharacterHeight before drawing.
            for (int i = 1; i <= Lines; i++)
            {
                position.Y += CharacterHeight;
                Game.MenuMan.FontSpriteBatch.DrawString(spriteFont, NewText, position, color, rotation, origin, scale, effects, layerDepth);
                // Math.Min trims the last chunk to the characters left, so Substring does not run
                // past the end.
                NewText = text.Substring(i * NewText.Length, Math.Min(NewText.Length, text.Length - i * NewText.Length));

            }
            if (Lines != (int)(Lines))
            {
                position.Y += CharacterHeight;
                Game.MenuMan.FontSpriteBatch.DrawString(spriteFont, NewText, position, color, rotation, origin, scale, effects, layerDepth);
            }
        }
        /// <summary>
        /// Draws the tier selection screen: one entry per tier with either "Locked" or its
        /// completion percentage, plus a fixed prompt in the center panel.
        /// </summary>
        private void SPRenderPhase1()
        {
            int Border = 5;
            int Spacing = 5;
            int LeftStart = 35;
            int TopStart = 5;
            Color TextDeSelected = DeSelColour;
            //Top rectangle
            Rectangle TopRect = new Rectangle(LeftStart, TopStart, 690, 40);
            // The column is 190 wide here instead of 200, so the center panel starts at X 230 and
            // is 495 wide.
            Rectangle LeftRect = new Rectangle(TopRect.X, TopRect.Y + Border + TopRect.Height, 190, MaxScreenHeight - (Border + TopRect.Height));
            Rectangle CenterRect = new Rectangle(LeftRect.X + LeftRect.Width + Spacing, TopRect.Y + Border + TopRect.Height, TopRect.Width - LeftRect.Width - Spacing, LeftRect.Height);
            // Draw Background
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[3], TopRect, backgroundColor);
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[4], LeftRect, backgroundColor);
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[5], CenterRect, backgroundColor);

            // State in top Rectangle
            string PlayerName = "Single Player: " + GetNameForPadIndex(SelectedPadIndex - 1);
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, PlayerName, new Vector2(TopRect.X + 25, TopRect.Y + 7), TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

            // The prompt is placed 130 pixels left of and 30 above the panel center, which roughly
            // centers this fixed text at scale 0.5.
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Select Tier to Continue", new Vector2(CenterRect.Width / 2 - 130 + CenterRect.X, CenterRect.Y + CenterRect.Height / 2 - 30), TextDeSelected, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

            // Draw Tiers in Left Rectangle

            //Own Colours
            Color ActiveTextColour = Game.MenuMan.HeadColour;
            // Selects Tier to be colored
            Color TierTextColour;
            int TextLineSpacing = Game.MenuMan.MenuText.LineSpacing;

            // Reloads the record before the loop so mIsLocked and getCompleteness reflect the
            // selected player.
            if (Game.GameMan.PRecord.name != GetNameForPadIndex(SelectedPadIndex - 1))
            {
                Game.GameMan.PRecord.Clear();
                Game.GameMan.PRecord.LoadPR(false, GetNameForPadIndex(SelectedPadIndex - 1));
                UpdateTiers();
            }
            // LeftRect is a struct local to this call, so its Y serves as a running cursor. Each
            // tier takes 0.8 plus 0.5 of LineSpacing; with LineSpacing 30 that is 24 + 15 = 39
            // pixels.
            for (int i = 0; i < ListofTiers.Length; i++)
            {
                // Only the selected tier uses the headline colour; both its lines take that
                // colour.
                if (i == TierSelected)
                {
                    TierTextColour = ActiveTextColour;
                }
                else
                {
                    TierTextColour = Game.MenuMan.DeSelColour;
                }
                FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Tier " + (i + 1), new Vector2(LeftRect.X + 15, LeftRect.Y+0), TierTextColour, 0.0f, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
                LeftRect.Y += (int)(Game.MenuMan.MenuText.LineSpacing*0.8f);
                if (ListofTiers[i].mIsLocked)
                {
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Locked", new Vector2(LeftRect.X + 15, LeftRect.Y), TierTextColour, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                    LeftRect.Y += (int)(TextLineSpacing * 0.5f);
                }
                else
                {
                    // The completion value is concatenated directly before "% completed".
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, ListofTiers[i].getCompleteness() + "% completed", new Vector2(LeftRect.X + 15, LeftRect.Y), TierTextColour, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
                    LeftRect.Y += (int)(TextLineSpacing * 0.5f);
                }
            }
        }
    }
}
