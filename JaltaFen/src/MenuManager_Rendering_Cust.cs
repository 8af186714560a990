/*
 * Draws the front-end menu's custom content. One part is a 2D panel with the selected track map,
 * personal-best times and each joined pad's name, ready light, ship picture and colour swatches.
 * The other part is the 3D menu room with spinning ships and the arms that carry the menu screens.
 * MPRender does all its drawing inside one Begin/End pair on FontSpriteBatch, so drawMap and
 * drawInRectangle only work when called inside such a pair. Draw3DScene renders room, backdrop and
 * ships directly, using fade state that UpdateShipsToRender advances first; Draw3DSceneNew instead
 * runs depth, shadow-map and main-light stages keyed by the same eRenderPass values RenderScene
 * switches on. Both 3D routes ease the camera through SetCameraPos, and the arms are drawn through
 * RenderArms.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using GameFramework;

namespace JaltaFen
{
    
    public partial class MenuManager
    {
        // Custom Rendering Functions

        void MPRender()
        {
            // Nothing is drawn until the menu screen transition fraction has reached 1, so the
            // panel never shows part-way through a transition.
            if (MenuScreenTransitionFrac < 1.0f)
                return;

            // Every draw below, drawMap included, goes through this one batch, which the End at
            // the bottom of the method closes.
            Game.MenuMan.FontSpriteBatch.Begin();

            int xOffset = 0;
            int yOffset = 0;
            const int fSpace = 5;
            const int MapViewWidth = 400;

            // With xOffset 35 and yOffset 5, the player panel starts at x = 35 + 500 + 5 = 540 and
            // leaves 45 px free on the right. Both rectangles are MaxScreenHeight - 10 tall, and
            // the map column is the 500-wide area to the left at x = 35.
            xOffset += 35;
            yOffset += 5;

            Color MapColour = new Color(0.3f, 0.7f, 0.4f, 0.5f),
                  LightColour = Game.MenuMan.HeadColour,
                  ShotLapColour = new Color(0.9f, 0.1f, 0.2f, 0.8f);

            Rectangle P2RenderPos = new Rectangle(xOffset + 500 + fSpace, yOffset, ScreenRenderTarget.Width - (xOffset + 500 + fSpace + 45), MaxScreenHeight - yOffset * 2);
            Rectangle MapPos = new Rectangle(xOffset, yOffset , 500, MaxScreenHeight - yOffset * 2);

            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[1], P2RenderPos, backgroundColor);

            // Counts joined players over pad indices 0 to 4; this caps how many player panels the
            // loop below may draw.
            int activeplayers = 0;
            int j; 

            for (j = 0; j < 5; j++)
            {
                if (Game.GameMan.IsInGame(j))
                    activeplayers++;
            }

            // The value captured before the timer can toggle decides what this frame shows, so a
            // flip takes effect from the next call.
            bool OldShowRace = ShowRace;

            RaceLapSwitchTimer += Game.GameMan.ElapsedGameTime();

            // Every 2.5 seconds of game time the display alternates between whole-race and
            // best-lap times. The timer restarts at zero, so any excess over 2.5 is dropped.
            if (RaceLapSwitchTimer > 2.5f)
            {
                ShowRace = !ShowRace;
                RaceLapSwitchTimer = 0.0f;
            }

            // Lap view falls back to race times when neither record has a best lap for this race,
            // so two empty lap rows are never shown.
            if (!OldShowRace)
            {
                if (Game.GameMan.PRecord.GetBestLapEntryFor(CurRaceSelection.RaceID) == null &&
                    Game.GameMan.PRecord2.GetBestLapEntryFor(CurRaceSelection.RaceID) == null)
                {
                    OldShowRace = true;
                }
            }


            Vector2 SPos = P1TimePlace;
            // The heading sits half a line above P1TimePlace, matching the 0.5 text scale; SPos is
            // moved back down afterwards.
            SPos.Y -= Game.MenuMan.MenuText.LineSpacing * 0.5f;

            if (OldShowRace)
            {
                FontSpriteBatch.DrawString(Game.MenuMan.MenuText,
                                            "RACE:",
                                            SPos,
                                            DeSelColour,
                                            0,
                                            Vector2.Zero,
                                            0.5f,
                                            SpriteEffects.None,
                                            0);
            }
            else
            {
                FontSpriteBatch.DrawString(Game.MenuMan.MenuText,
                                            "LAP:",
                                            SPos,
                                            DeSelColour,
                                            0,
                                            Vector2.Zero,
                                            0.5f,
                                            SpriteEffects.None,
                                            0);
            }
            SPos.Y += Game.MenuMan.MenuText.LineSpacing * 0.5f;

            int ScreensUsed = 0;

            // j = 0 is the primary pad and j = 1 the split-screen second pad. Each has its own
            // record object (PRecord or PRecord2) and its own half of the right-hand panel.
            for (j = 0; j < 2; j++)
            {
                int controllerIndex = SelectedPadIndex;
                if (j > 0)
                    controllerIndex = SplitScreen_SecondControllerIndex;

                if (!Game.GameMan.IsInGame(controllerIndex))
                    continue;

                // Also stops a second panel when both pad slots resolve to the same single joined
                // pad, because ScreensUsed would already equal activeplayers.
                if (ScreensUsed >= activeplayers)
                    continue;

                HighScoreTableEntry topEntry = null;
                if (controllerIndex == SelectedPadIndex)
                {
                    // The record is reloaded only when its stored name differs from this pad's
                    // name, so a pad switch costs one load rather than one per frame. UpdateTiers
                    // follows each reload. Names are looked up with the index shifted down by one,
                    // the same way as for the heading drawn below.
                    if (Game.GameMan.PRecord.name != GetNameForPadIndex(controllerIndex - 1))
                    {
                        Game.GameMan.PRecord.Clear();
                        Game.GameMan.PRecord.LoadPR(false, GetNameForPadIndex(controllerIndex - 1));
                        UpdateTiers();
                    }

                    // OldShowRace picks the whole-race entry or the best-lap entry; either can be
                    // null when no time is stored.
                    if (OldShowRace)
                        topEntry = Game.GameMan.PRecord.GetEntryFor(CurRaceSelection.RaceID);
                    else
                        topEntry = Game.GameMan.PRecord.GetBestLapEntryFor(CurRaceSelection.RaceID);

                    SPos = P1TimePlace;
                }
                else
                {
                    if (Game.GameMan.PRecord2.name != GetNameForPadIndex(controllerIndex - 1))
                    {
                        Game.GameMan.PRecord2.Clear();
                        Game.GameMan.PRecord2.LoadPR(false, GetNameForPadIndex(controllerIndex - 1));
                        UpdateTiers();
                    }

                    if (OldShowRace)
                        topEntry = Game.GameMan.PRecord2.GetEntryFor(CurRaceSelection.RaceID);
                    else
                        topEntry = Game.GameMan.PRecord2.GetBestLapEntryFor(CurRaceSelection.RaceID);

                    // The second pad's time row goes half a line below the first pad's, so the two
                    // PB rows stack under the heading.
                    P2TimePlace.Y = P1TimePlace.Y + MenuText.LineSpacing * 0.5f;

                    SPos = P2TimePlace;
                }

                // A null entry shows a placeholder time instead of a PB and name.
                if (topEntry != null)
                {
                    string text = "PB: " + GetTimeStringFromFloat(topEntry.Time) + " " + topEntry.PlayerName;
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText,
                                            text,
                                            SPos,
                                            DeSelColour,
                                            0,
                                            Vector2.Zero,
                                            0.5f,
                                            SpriteEffects.None,
                                            0);
                }
                else
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText,
                                                "PB: -:--:--",
                                                SPos,
                                                DeSelColour,
                                                0,
                                                Vector2.Zero,
                                                0.5f,
                                                SpriteEffects.None,
                                                0);

                // Name, light, ship, arrows and swatches are all placed relative to P2RenderPos,
                // whose Y is stepped once per panel at the end of the loop.
                Vector2 NamePos = new Vector2(P2RenderPos.X + SSNameOffset.X, P2RenderPos.Y + SSNameOffset.Y);
                string HeadText = GetNameForPadIndex(controllerIndex-1);
                Game.MenuMan.FontSpriteBatch.DrawString(MenuText,
                                                        HeadText,
                                                        NamePos,
                                                        HeadColour,
                                                        0,
                                                        Vector2.Zero,
                                                        0.5f,
                                                        SpriteEffects.None,
                                                        0);

                // Shifts the panel down half a line to clear the name. This is undone after the
                // swatches, so the half-height step below starts from the panel's own top.
                P2RenderPos.Y += (int)(MenuText.LineSpacing * 0.5f);

                Rectangle LightRect = P2RenderPos;
                LightRect.Width = LightRect.Height = 32;
                LightRect.X += LightOffset; LightRect.Y += LightOffset;
                // 32x32 status light inset by LightOffset: green once the player is READY, red at
                // any other step.
                if (MenuPlayers[controllerIndex].getStep() == PlayerStruct.step.READY)
                    Game.MenuMan.FontSpriteBatch.Draw(GreenLight, LightRect, Color.White);
                else
                    Game.MenuMan.FontSpriteBatch.Draw(RedLight, LightRect, Color.White);

                // Draw the ship rendering
                int BorderWidth = 96;
                // The ship picture is fitted to the panel width minus a 96-px border, keeping its
                // aspect ratio, and centred on a 100-px band starting 5 px below the shifted top.
                // For a 512x256 picture in a 400-wide panel, the width is 304, the height is
                // 256*304/512 = 152, and the top offset is 5 - (152-100)/2 = -21.
                int height = (int)(PictureShip[MenuPlayers[controllerIndex].getShipModel()].Height * ((float)P2RenderPos.Width - (float)BorderWidth) / PictureShip[MenuPlayers[controllerIndex].getShipModel()].Width);
                Rectangle ShipPos = new Rectangle(P2RenderPos.X + (BorderWidth / 2), P2RenderPos.Y + 5 - (height - 100) / 2, P2RenderPos.Width - BorderWidth, height);

                Game.MenuMan.FontSpriteBatch.Draw(PictureShip[MenuPlayers[controllerIndex].getShipModel()], ShipPos, Color.White);

                // The arrows are 32x32 and start 34 px left of the ship; moving by ship width + 34
                // puts the right arrow just past the ship's right edge. They drop by ArrowOff2
                // during colour choice and are drawn only while choosing ship or colour.
                Rectangle ArrowPos = new Rectangle(ShipPos.X - 34, P2RenderPos.Y + ArrowOffset, 32, 32);
                if (MenuPlayers[controllerIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR)
                    ArrowPos.Y += ArrowOff2;
                if ((MenuPlayers[controllerIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR) || (MenuPlayers[controllerIndex].getStep() == PlayerStruct.step.CHOOSE_SHIP))
                {
                    Game.MenuMan.FontSpriteBatch.Draw(LeftArrow, ArrowPos, MapColour);
                    ArrowPos.X += ShipPos.Width + 34;
                    Game.MenuMan.FontSpriteBatch.Draw(RightArrow, ArrowPos, MapColour);
                }

                int Cols = MaxColours[MenuPlayers[controllerIndex].shipModel];

                // The swatch row is centred on the panel's middle, 100 px below the shifted top.
                Rectangle ColRect = new Rectangle(P2RenderPos.X + P2RenderPos.Width / 2, P2RenderPos.Y + 100, 20, 20);
                if (MenuPlayers[controllerIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR)
                {
                    // Each swatch is 20 px wide on a 26-px pitch. The start is pulled back by half
                    // of Cols*26 and nudged 4 px right, so with 4 colours the row runs from centre
                    // - 48 to centre + 50.
                    ColRect.X -= (Cols * (26)) / 2;
                    ColRect.X += 4;

                    int i;
                    for (i = 0; i < Cols; i++)
                    {
                        // The inner square is inset 3 px per side, leaving 14x14 inside the 20x20
                        // outer square, so the outer one shows as a border. The border uses the
                        // highlight colour for the current choice and the deselected colour
                        // otherwise, and the ship's colour i fills the inside.
                        Rectangle ColRect2 = ColRect;
                        ColRect2.X += 3; ColRect2.Y += 3;
                        ColRect2.Width -= 6; ColRect2.Height -= 6;

                        if (i == MenuPlayers[controllerIndex].ColourChoice)
                            Game.MenuMan.FontSpriteBatch.Draw(mWhite, ColRect, LightColour);
                        else
                            Game.MenuMan.FontSpriteBatch.Draw(mWhite, ColRect, Game.MenuMan.DeSelColour);

                        Game.MenuMan.FontSpriteBatch.Draw(mWhite, ColRect2, Game.GameMan.PlayerShips[MenuPlayers[controllerIndex].getShipModel()].Colours[i]);

                        ColRect.X += 26;
                    }
                }

                P2RenderPos.Y -= (int)(MenuText.LineSpacing * 0.5f);

                ScreensUsed++;

                // Moves to the lower half of the panel area, ready for the second pad's panel.
                P2RenderPos.Y += (P2RenderPos.Height/2);
            }

            // Each unused slot shows a prompt that switches between two words every whole second
            // of game time; adding j puts the two slots in opposite phase. The prompt is drawn at
            // the current P2RenderPos, which has already advanced past any panels drawn above.
            for (j = ScreensUsed; j < 2; j++)
            {
                string PressText;
                if (((int)(GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds + j) % 2) == 0)
                    PressText = "Press";
                else
                    PressText = "Start";

                FontSpriteBatch.DrawString(Game.MenuMan.MenuText,
                                            PressText,
                                            new Vector2(P2RenderPos.X + 44, P2RenderPos.Y + 64),
                                            HeadColour,
                                            0,
                                            Vector2.Zero,
                                            0.7f,
                                            SpriteEffects.None,
                                            0);
            }

            // The map background is drawn after the player panels, inside the same batch.
            Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[2], MapPos, backgroundColor);

            // Track arrows are drawn once if any joined player is at the track-choice step; the
            // break stops a second pair from being drawn over the first.
            for (j = 0; j < MenuPlayers.Length; j++)
            {
                if (Game.GameMan.IsInGame(j))
                {
                    if (MenuPlayers[j].getStep() == PlayerStruct.step.CHOOSE_TRACK)
                    {
                        // These paired adjustments cancel out, so the rectangle equals MapPos
                        // again before the centring steps.
                        Rectangle TrackArrowPos = MapPos;
                        TrackArrowPos.X += xOffset + 45;
                        TrackArrowPos.Y += 10;
                        TrackArrowPos.Width -= 500;
                        TrackArrowPos.Height -= 180;

                        TrackArrowPos.X -= xOffset + 45;
                        TrackArrowPos.Y -= 10;
                        TrackArrowPos.Width += 500;
                        TrackArrowPos.Height += 180;

                        // The 40x40 left arrow sits directly left of the centred 400-px map view,
                        // at vertical centre, and the right arrow moves 440 px to sit directly
                        // right of it. With MapPos at X 35 and width 500, the left arrow is at 35
                        // + 250 - 200 - 40 = 45 and the right arrow at 485.
                        TrackArrowPos.X += TrackArrowPos.Width / 2 - MapViewWidth / 2 - 40;
                        TrackArrowPos.Y += TrackArrowPos.Height / 2 - 20;
                        TrackArrowPos.Width = 40;
                        TrackArrowPos.Height = 40;
                        Game.MenuMan.FontSpriteBatch.Draw(LeftArrow, TrackArrowPos, MapColour);
                        TrackArrowPos.X += MapViewWidth + 40;
                        Game.MenuMan.FontSpriteBatch.Draw(RightArrow, TrackArrowPos, MapColour);
                        break;
                    }
                }
            }

            Texture2D MapImage = CurRaceSelection.GetMapTexture();

            // The map height follows the texture's aspect ratio at a fixed 400-px width, and the
            // view is centred in MapPos. An 800x600 map gives height 300 and X = 35 + (500-400)/2
            // = 85.
            float aspect = (float)MapImage.Width / (float)MapImage.Height;

            int MapViewHeight = (int)(MapViewWidth / aspect);

            drawMap(MapPos.X + (MapPos.Width - MapViewWidth) / 2, MapPos.Y + (MapPos.Height - MapViewHeight) / 2, 
                    MapViewWidth, MapViewHeight, MapColour, MapImage);

            Game.MenuMan.FontSpriteBatch.End();
        }

        /// <summary>
        /// Forwards to drawInRectangle, which applies the colour as the sprite tint; both need
        /// FontSpriteBatch to be between Begin and End.
        /// </summary>
        void drawMap(int posX, int posY, int width, int height, Color backgroundColour, Texture2D MapTexture)
        {
            drawInRectangle(posX, posY, width, height, backgroundColour, MapTexture);
        }

        void drawInRectangle(int posX, int posY, int width, int height, Color backgroundColour, Texture2D texture)
        {
            Rectangle DrawRect = new Rectangle(posX, posY, width, height);
            Game.MenuMan.FontSpriteBatch.Draw(texture, DrawRect, backgroundColour);
        }

        /// <summary>
        /// Eases the camera toward the screen being entered if a progression is pending, and
        /// otherwise toward the current screen.
        /// </summary>
        void SetCameraPos()
        {
            MenuScreen CurrS = (ScreenToProgressTo == null) ? CurrentScreen : ScreenToProgressTo;

            Vector3 ReqPos = CurrS.mCamPos;
            // A zero mCamPos counts as unset and falls back to the front-end default position; the
            // target below is handled the same way.
            if (ReqPos == Vector3.Zero)
                ReqPos = FE_CamPos;

            Vector3 CurPos = ReqPos - GameFrame.GameCamera.mPos;
            float CurLen = CurPos.Length();

            // Each call covers 2% of the remaining distance, so movement slows as it closes and
            // depends on how often this runs, not on elapsed time. Under 0.05 units it snaps,
            // which ends the otherwise endless approach. From 10 units away, one call leaves 9.8.
            if (CurLen < 0.05f)
            {
                GameFrame.GameCamera.mPos = ReqPos;
            }

            else
            {
                GameFrame.GameCamera.mPos += CurPos * 0.02f;
            }

            // The look-at target eases with the same rule, independently of the position.
            ReqPos = CurrS.mCamTarget;
            if (ReqPos == Vector3.Zero)
                ReqPos = FE_CamTarget;

            CurPos = ReqPos - GameFrame.GameCamera.mTarget;
            CurLen = CurPos.Length();

            if (CurLen < 0.05f)
            {
                GameFrame.GameCamera.mTarget = ReqPos;
            }

            else
            {
                GameFrame.GameCamera.mTarget += CurPos * 0.02f;
            }

            // Up is reset to +Z on every call.
            GameFrame.GameCamera.mUp.X = 0.0f;
            GameFrame.GameCamera.mUp.Y = 0.0f;
            GameFrame.GameCamera.mUp.Z = 1.0f;

        }

        /// <summary>
        /// Draws the menu room and each joined player's ship for one render pass, choosing blend
        /// state and effect per pass.
        /// </summary>
        public void RenderScene(GameManager.eRenderPass Pass)
        {
            Effect Eff = Game.GameMan.WireframeDist;
	        GameFrame.graphics.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            if (Pass == GameManager.eRenderPass.eMainLight)
            {
                GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
                
                // Only the main-light pass advances the room animation. It adds elapsed time times
                // a random factor between 1 and 16, so the flicker rate changes each time; the
                // depth and shadow passes leave it unchanged.
                float rand = (float)Game.GameMan.LevelRandom.NextDouble();

                MenuRoomTexFrame += (Game.GameMan.ElapsedGameTime() * (1.0f + rand * 15));
            }

            else if (Pass == GameManager.eRenderPass.eDepth)
            {
                // The depth pass loads the depth-write technique with the renderer's view,
                // projection, an identity world and the far clip; the shadow pass switches to the
                // shadow-map effect instead.
                Eff.CurrentTechnique = Eff.Techniques["DepthWriteTechnique"];
                Eff.Parameters["xView"].SetValue(GameFrame.GameRenderer.view);
                Eff.Parameters["xProjection"].SetValue(GameFrame.GameRenderer.projection);
                Eff.Parameters["World"].SetValue(Matrix.Identity);
                Eff.Parameters["g_FarZ"].SetValue(GameFrame.GameRenderer.FarClip);

                GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
                Eff.CurrentTechnique.Passes[0].Apply();
            }

            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                Eff = Game.GameMan.shadowMapEffect;
                Eff.Parameters["World"].SetValue(Matrix.Identity);
                Eff.CurrentTechnique.Passes[0].Apply();
            }

            Ship CurShip = Game.GameMan.PlayerShips[0];
            int Colour = 0;

            int j = 0;
            int i = 0;

            Matrix Mat;

            Mat = Matrix.CreateTranslation(0, 0, 0);

            // The room is drawn in the main and depth passes only, not into the shadow map. Eff
            // becomes Basic here, so in those two passes the ships also use Basic, and only the
            // shadow pass keeps shadowMapEffect for them.
            if (Pass == GameManager.eRenderPass.eMainLight || Pass == GameManager.eRenderPass.eDepth)
            {
                GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                Eff = GameFrame.GameRenderer.Basic;

                // The texture index is the integer part of MenuRoomTexFrame masked to 0-7, cycling
                // through eight room textures.
                GameFrame.GameRenderer.RenderModelOverrideTex(ref Mat, MenuRoom, Eff, MenuRoomTex[(int)MenuRoomTexFrame&7]);
            }

            // j is the player index and i counts joined players. ShipYRot, ShipZRot and ShipOffset
            // are therefore indexed by display slot, while ShipZRotOffsets is indexed by player
            // here.
            for (j = 0; j < MenuPlayers.Length; j++)
            {
                if (Game.GameMan.IsInGame(j))
                {
                    CurShip = Game.GameMan.PlayerShips[MenuPlayers[j].shipModel]; Colour = MenuPlayers[j].ColourChoice;

                    // The first slot sways opposite to the others, by sin(t*0.3)*0.18 radians, one
                    // full cycle about every 21 seconds.
                    if (i > 0)
                        ShipZRotOffsets[j] = (float)Math.Sin(GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds * 0.3f) * 0.18f; 
                    else
                        ShipZRotOffsets[j] = -(float)Math.Sin(GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds * 0.3f) * 0.18f; 

                    // Rotates about Z (spin plus sway), then about X, then applies a uniform
                    // scale. The translation is written straight into the fourth row, with the
                    // ship's own Z render offset added.
                    Matrix SpinYMat = Matrix.CreateRotationZ(ShipYRot[i] + ShipZRotOffsets[j]), SpinZMat = Matrix.CreateRotationX(ShipZRot[i]);

                    SpinYMat = Matrix.Multiply(SpinYMat, SpinZMat);

                    Matrix Scale = Matrix.CreateScale(CurShip.RenderScale * ShipScaleFactor);
                    Matrix.Multiply(ref SpinYMat, ref Scale, out Scale); 
                    Scale.M41 = ShipOffset[i].X;
                    Scale.M42 = ShipOffset[i].Y;
                    Scale.M43 = ShipOffset[i].Z + CurShip.ZRenderOffset;

                    CurShip.MenuRender(ref Scale, Colour, Eff, null, EngineTexFrame);

                    i++;
                }
            }

            // Arms and their screens are drawn only in the main-light pass, always with Basic.
            if (Pass == GameManager.eRenderPass.eMainLight)
                RenderArms(GameFrame.GameRenderer.Basic);

        }

        /// <summary>
        /// Advances the fade state of each display slot, one slot per joined player in player
        /// order. A negative transition means the old ship is fading out; zero or above means
        /// fading in, clamped at 1. A -1 in g_ShipToRender marks an empty slot.
        /// </summary>
        void UpdateShipsToRender()
        {

            int SToR = 0;

            for (int i = 0; i < MenuPlayers.Length; i++)
            {
                if (Game.GameMan.IsInGame(i))
                {
                    if (g_ShipTransition[SToR] < 0.0f)
                    {
                        g_ShipTransition[SToR] += (Game.GameMan.ElapsedGameTime() * ShipFadeOutSpeed);

                        // When the fade-out reaches zero the slot is emptied, so the next call
                        // loads the player's current model starting from transition 0.
                        if (g_ShipTransition[SToR] >= 0.0f)
                        {
                            g_ShipToRender[SToR] = -1;
                        }
                    }
                    else
                    {
                        g_ShipTransition[SToR] += (Game.GameMan.ElapsedGameTime() * ShipFadeSpeed);

                        if (g_ShipTransition[SToR] > 1.0f)
                            g_ShipTransition[SToR] = 1.0f;

                        // An empty slot takes the player's model and colour, restarts its fade-in
                        // at 0 and plays the first change cue.
                        if (g_ShipToRender[SToR] == -1)
                        {
                            Game.MenuMan.MenuSoundCue = GameManager.GameSoundBank.GetCue("Ship_Change_Part_1");
                            Game.MenuMan.MenuSoundCue.Play();

                            g_ShipToRender[SToR] = MenuPlayers[i].shipModel;
                            g_ShipTransition[SToR] = 0.0f;
                            g_ShipColChoice[SToR] = MenuPlayers[i].ColourChoice;
                        }
                        else if (g_ShipToRender[SToR] != MenuPlayers[i].shipModel)
                        {
                            // A model change flips the sign so the fade-out starts from the
                            // current brightness: 0.6 becomes -0.6 and takes 0.6/ShipFadeOutSpeed
                            // seconds to reach 0. A value of exactly 0 would stay non-negative
                            // after flipping, so only a positive value is flipped.
                            if (g_ShipTransition[SToR] > 0.0f)
                            {
                                Game.MenuMan.MenuSoundCue = GameManager.GameSoundBank.GetCue("Ship_Change_Part_2");
                                Game.MenuMan.MenuSoundCue.Play();

                                g_ShipTransition[SToR] = -g_ShipTransition[SToR];
                            }
                        }
                        else
                        {
                            // A colour change on the same model applies at once, without a fade.
                            g_ShipColChoice[SToR] = MenuPlayers[i].ColourChoice;
                        }

                    }

                    SToR++;
                }
            }
        }

        /// <summary>
        /// Renders the menu in one direct pass: room, black backdrop, fading ships and arms, all
        /// with the Basic effect.
        /// </summary>
        void Draw3DScene()
        {
            GameFrame.mClearColour = Color.Black;
            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            
            Effect Eff;
            Eff = GameFrame.GameRenderer.Basic;

            if (GameFrame.GameCamera.mMode == Camera.CameraMode.Normal)
                SetCameraPos();

            // The camera is eased before the transform update, so this frame's view uses the moved
            // camera.
            GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, true);

            Ship CurShip = Game.GameMan.PlayerShips[0];
            int Colour = 0;

            int j = 0;
            int i = 0;


            Matrix Mat;

            Mat = Matrix.CreateTranslation(0, 0, 0);
            GameFrame.GameRenderer.RenderModelOverrideTex(ref Mat, MenuRoom, Eff, MenuRoomTex[(int)MenuRoomTexFrame & 7]);

            // Same room animation step as the main-light pass in RenderScene.
            float rand = (float)Game.GameMan.LevelRandom.NextDouble();

            MenuRoomTexFrame += (Game.GameMan.ElapsedGameTime() * (1.0f + rand * 15));

            // Draw background space

            Matrix SpaceSpriteMat = Matrix.CreateScale(1000.0f, 1000.0f, 1.0f);
            // A 1000x1000 sprite at Z -1.5, tinted black, forms the backdrop. The tint is then set
            // back to white so later draws are not darkened.
            SpaceSpriteMat.M43 = -1.5f;

            GameFrame.GameRenderer.Basic.Parameters["TintColor"].SetValue(Color.Black.ToVector4());
            GameFrame.GameRenderer.RenderSprite(ref SpaceSpriteMat, mWhite, GameFrame.GameRenderer.Basic);
            GameFrame.GameRenderer.Basic.Parameters["TintColor"].SetValue(Color.White.ToVector4());

            // Slot state is advanced before drawing, so this frame shows the current fade levels.
            UpdateShipsToRender();

            // The engine texture frame advances a fixed 0.3 per call, not by elapsed time.
            EngineTexFrame += 0.3f;

            // i advances once per joined player, as SToR does in UpdateShipsToRender, so slot i
            // holds that player's displayed ship. An empty slot (-1) is skipped but still uses up
            // its index.
            for (j = 0; j < 5; j++)
            {
                if (Game.GameMan.IsInGame(j))
                {
                    #region ShipRendering-Main
                    if (g_ShipToRender[i] != -1)
                    {
                        CurShip = Game.GameMan.PlayerShips[g_ShipToRender[i]]; Colour = g_ShipColChoice[i];

                        if (i > 0)
                            ShipZRotOffsets[i] = (float)Math.Sin(GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds * 0.3f) * 0.18f;
                        else
                            ShipZRotOffsets[i] = -(float)Math.Sin(GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds * 0.3f) * 0.18f;

                        Matrix SpinYMat = Matrix.CreateRotationZ(ShipYRot[i] + ShipZRotOffsets[i]), SpinZMat = Matrix.CreateRotationX(ShipZRot[i]);

                        SpinYMat = Matrix.Multiply(SpinYMat, SpinZMat);

                        Matrix Scale = Matrix.CreateScale(CurShip.RenderScale * ShipScaleFactor);
                        Matrix.Multiply(ref SpinYMat, ref Scale, out Scale);
                        Scale.M41 = ShipOffset[i].X;
                        Scale.M42 = ShipOffset[i].Y;
                        Scale.M43 = ShipOffset[i].Z + CurShip.ZRenderOffset;

                        // While a slot is mid-fade (|t| < 1), the ship is drawn twice: first
                        // tinted by the fade level, then with TransitionTex tinted by a curve that
                        // is zero at both ends. Fade-outs use -t so the level stays positive.
                        if (Math.Abs(g_ShipTransition[i]) < 1.0f)
                        {
                            float T = g_ShipTransition[i];

                            if (g_ShipTransition[i] < 0.0f)
                            {
                                GameFrame.GameRenderer.Basic.Parameters["TintColor"].SetValue(new Vector4(-g_ShipTransition[i], -g_ShipTransition[i], -g_ShipTransition[i], -g_ShipTransition[i]));
                                T = -g_ShipTransition[i];
                            }
                            else
                            {
                                GameFrame.GameRenderer.Basic.Parameters["TintColor"].SetValue(new Vector4(g_ShipTransition[i], g_ShipTransition[i], g_ShipTransition[i], g_ShipTransition[i]));
                            }

                            // Render regular
                            CurShip.MenuRender(ref Scale, Colour, GameFrame.GameRenderer.Basic, null, EngineTexFrame);

                            // The curve is 1 - (2T - 1)^2, peaking at T = 0.5 and scaled by
                            // TransAlphaValue. At T = 0.25 it is 1 - 0.25 = 0.75 before scaling.
                            float EffectiveTransitionFrac = ((2.0f * T) - 1.0f);
                            EffectiveTransitionFrac *= EffectiveTransitionFrac;
                            EffectiveTransitionFrac = 1.0f - EffectiveTransitionFrac;

                            EffectiveTransitionFrac *= TransAlphaValue;

                            GameFrame.GameRenderer.Basic.Parameters["TintColor"].SetValue(new Vector4(EffectiveTransitionFrac, EffectiveTransitionFrac, EffectiveTransitionFrac, EffectiveTransitionFrac));

                            // Render trans
                            CurShip.MenuRender(ref Scale, Colour, GameFrame.GameRenderer.Basic, TransitionTex, EngineTexFrame);
                        }
                        else
                        {
                            // Render regular
                            CurShip.MenuRender(ref Scale, Colour, GameFrame.GameRenderer.Basic, null, EngineTexFrame);
                        }

                        // The tint is reset to white so the next ship and the arms draw at full
                        // brightness.
                        GameFrame.GameRenderer.Basic.Parameters["TintColor"].SetValue(new Vector4(1.0f, 1.0f, 1.0f, 1.0f));
                    }
                    i++;
                    #endregion
                }
            }

            // Eff is still the Basic effect here.
            RenderArms(Eff);        
        }

        /// <summary>
        /// Renders the menu through staged passes: depth into DepthTexture, then the shadow map
        /// from the light direction, then the main-light pass into MenuRenderTarget2.
        /// </summary>
        void Draw3DSceneNew()
        {
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(Game.GameMan.DepthTexture);
            // The depth target is cleared to white with depth 1 before the depth pass draws into
            // it.
            GameFrame.graphics.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Vector4(1.0f), 1.0f, 0);

            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // The camera and transform are updated once and shared by all three stages.
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.Normal)
                SetCameraPos();

            GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, true);

            // The full-screen occlusion target is selected before the shadow sequence, which runs
            // prepare, render and end in that order.
            Game.GameMan.ShadowOcclusion = Game.GameMan.ShadowOcclusionFS;
            Game.GameMan.CallRenders(0, GameManager.eRenderPass.eDepth);
            Game.GameMan.PrepareShadowMapRender();
            Game.GameMan.DoShadowMapRender(GameFrame.GameRenderer.LightDir3, 0);
            Game.GameMan.EndShadowRender();

            // The main pass draws into MenuRenderTarget2, cleared to mClearColour first.
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(Game.MenuMan.MenuRenderTarget2);
            GameFrame.graphics.GraphicsDevice.Clear(GameFrame.mClearColour);

            Game.GameMan.CallRenders(0, GameManager.eRenderPass.eMainLight);
        }

        /// <summary>
        /// Positions both arm pairs from the transition fractions and draws them, then draws each
        /// menu screen once its fraction passes 0.5.
        /// </summary>
        void RenderArms(Effect Eff)
        {
            Vector3 CurLeftArmPos = FE_LeftArmDeployedPos;
            Vector3 CurRightArmPos = FE_RightArmDeployedPos;

            Vector3 CurLeftSmallArmPos = FE_LeftSmallArmDeployedPos;
            Vector3 CurRightSmallArmPos = FE_RightSmallArmDeployedPos;

            // Work out where arm model positions should be.

            float TransitionFrac = Math.Abs(MenuScreenTransitionFrac);
            // Absolute values are used, so a negative fraction positions the arms the same as its
            // positive counterpart.
            float SmallTransitionFrac = Math.Abs(SmallMenuScreenTransitionFrac);

            // Both positions start from the deployed values, and only the axes still moving are
            // overwritten; at a fraction of 1 or above the deployed positions stand.
            UpdateArms(ref TransitionFrac, ref CurLeftArmPos, ref CurRightArmPos);
            UpdateSmallArms(ref SmallTransitionFrac, ref CurLeftSmallArmPos, ref CurRightSmallArmPos);

            DrawArms(CurLeftArmPos, CurRightArmPos, Eff);
            DrawSmallArms(CurLeftSmallArmPos, CurRightSmallArmPos, Eff);

            // The screen appears only in the second half, where its width scale (trans - 0.5) is
            // positive.
            if (TransitionFrac > 0.5f)
            {
                DrawScreen(TransitionFrac, Eff);
            }

            // This test reads the signed small fraction, while the positioning above uses its
            // absolute value.
            if (SmallMenuScreenTransitionFrac > 0.5f)
            {
                Draw2ndScreen(SmallTransitionFrac, Eff);
            }
        }

        /// <summary>
        /// Shows BloomedScreenRenderTarget as a sprite between the large arms. Its width grows from
        /// 0 at trans 0.5 to half of ScreenScale.X at 1, so 0.75 gives a quarter. It is tilted by
        /// ScreenRot about X, turned 180 degrees about Z through ZMat, and placed at ScreenMatTrans
        /// from the midpoint of the deployed arm positions, not the current ones.
        /// </summary>
        void DrawScreen(float trans, Effect Eff)
        {
            Matrix ScaleMat = Matrix.CreateScale((trans-0.5f) * ScreenScale.X, ScreenScale.Y, ScreenScale.Z);
            Matrix RotMat = Matrix.CreateRotationX(ScreenRot);
            Matrix.Multiply(ref ScaleMat, ref RotMat, out ScaleMat);
            Matrix ZMat = Matrix.CreateRotationZ((float)Math.PI);
            ScaleMat.Translation = ScreenMatTrans + ((FE_LeftArmDeployedPos + FE_RightArmDeployedPos) * 0.5f);

            Color TintColour = Color.White;
            GameFrame.GameRenderer.RenderSprite(ref ScaleMat, BloomedScreenRenderTarget, Eff, ref ZMat, ref TintColour);
        }

        /// <summary>
        /// Same construction for the small screen, using SmallScreenRenderTarget, Screen2ndScale,
        /// SmallScreenMatTrans and the deployed small-arm midpoint; it shares ScreenRot with the
        /// main screen.
        /// </summary>
        void Draw2ndScreen(float trans, Effect Eff)
        {
            Matrix ScaleMat = Matrix.CreateScale((trans - 0.5f) * Screen2ndScale.X, Screen2ndScale.Y, Screen2ndScale.Z);
            Matrix RotMat = Matrix.CreateRotationX(ScreenRot);
            Matrix.Multiply(ref ScaleMat, ref RotMat, out ScaleMat);
            Matrix ZMat = Matrix.CreateRotationZ((float)Math.PI);
            ScaleMat.Translation = SmallScreenMatTrans + ((FE_LeftSmallArmDeployedPos + FE_RightSmallArmDeployedPos) * 0.5f);

            Color TintColour = Color.White;
            GameFrame.GameRenderer.RenderSprite(ref ScaleMat, SmallScreenRenderTarget, Eff, ref ZMat, ref TintColour);
        }

        /// <summary>
        /// Moves the arms in two phases. Below 0.5, X stays withdrawn while Y and Z move from
        /// withdrawn to deployed; from 0.5 up to 1, Y and Z hold deployed while X moves. At 0.25, Y
        /// and Z are halfway with X withdrawn; at 0.75, X is halfway. At 1 or above the positions
        /// stay as the caller set them, and TransitionFrac itself is never changed.
        /// </summary>
        void UpdateArms(ref float TransitionFrac, ref Vector3 LeftArmPos, ref Vector3 RightArmPos)
        {
            // Work out where arm model positions should be.
            if (TransitionFrac < 0.5f)
            {
                LeftArmPos.X = FE_LeftArmWithdrawnPos.X;
                RightArmPos.X = FE_RightArmWithdrawnPos.X;
                float f = TransitionFrac / 0.5f;

                LeftArmPos.Y = FE_LeftArmWithdrawnPos.Y + (f * (FE_LeftArmDeployedPos.Y - FE_LeftArmWithdrawnPos.Y));
                RightArmPos.Y = FE_RightArmWithdrawnPos.Y + (f * (FE_RightArmDeployedPos.Y - FE_RightArmWithdrawnPos.Y));
                LeftArmPos.Z = FE_LeftArmWithdrawnPos.Z + (f * (FE_LeftArmDeployedPos.Z - FE_LeftArmWithdrawnPos.Z));
                RightArmPos.Z = FE_RightArmWithdrawnPos.Z + (f * (FE_RightArmDeployedPos.Z - FE_RightArmWithdrawnPos.Z));
            }
            else if (TransitionFrac < 1.0f)
            {
                // The whole vectors are set to deployed first so Y and Z land exactly, then only X
                // is interpolated.
                LeftArmPos = FE_LeftArmDeployedPos;
                RightArmPos = FE_RightArmDeployedPos;
                float f = (TransitionFrac - 0.5f) / 0.5f;
                LeftArmPos.X = FE_LeftArmWithdrawnPos.X + (f * (FE_LeftArmDeployedPos.X - FE_LeftArmWithdrawnPos.X));
                RightArmPos.X = FE_RightArmWithdrawnPos.X + (f * (FE_RightArmDeployedPos.X - FE_RightArmWithdrawnPos.X));
            }
        }
    }
}
