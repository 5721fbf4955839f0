/*
 * Runs at the end of each frame's update and drives screen transitions and per-frame game rules
 * from shared state on Main. It first advances any fade to or from black, scaling volume with it
 * and calling FadeToBlackOnComplete when the fade ends. Then it handles Start, Back and Warp
 * input, keyed on CurrentLevelIndex and ActiveMapPlanetIndex, to leave the map, open the main
 * menu, warp, end the game or leave the splash screen. After that it keeps players riding moon
 * lifts, spawns lava bubbles on the fire tileset, starts the end boss fight, adds to mission time
 * and counts down the message timers.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Quail2D;
using EasyStorage;

namespace AstroMan
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public partial class Main : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// The fade step runs first, so the input checks below see FadeToBlackMode back at 0 in the
        /// same frame a fade completes.
        /// </summary>
        protected void EndOfUpdate()
        {
            //fade to black routine
            if (FadeToBlackMode != 0)
            {
                // Set only after the fade has held at full alpha for an extra quarter second.
                bool isComplete = false;

                FadeToBlackTime += Core.TimeElapsed;
                // With FadeToBlackLength 1.0, alpha reaches 1 at time 1.0, but completion waits
                // until time 1.25.
                if (FadeToBlackTime >= FadeToBlackLength + 0.25f)
                {
                    isComplete = true;
                }

                // Linear progress clamped to 1. For example, length 0.5 and time 0.25 give 0.5.
                FadeToBlackAlpha = Math.Min(FadeToBlackTime / FadeToBlackLength, 1.0f);
                // Mode -1 fades from black, so alpha falls from 1 to 0; any other nonzero mode
                // fades to black and lowers the volume along with it.
                if (FadeToBlackMode == -1) { FadeToBlackAlpha = 1.0f - FadeToBlackAlpha; }
                else
                {
                    // Sound effects always follow 1 - alpha here; songs follow it only when
                    // KeepMusicThroughFade is false.
                    MasterVolume.SoundEffectVolume = 1.0f - FadeToBlackAlpha;
                    if (!KeepMusicThroughFade)
                    {
                        MasterVolume.SongVolume = 1.0f - FadeToBlackAlpha;
                    }
                }
                if (isComplete)
                {
                    //remove sound if needed
                    if (FadeToBlackMode == 1)
                    {
                        if (!KeepMusicThroughFade)
                        {
                            // The fade-out ends the music unless it was asked to carry through.
                            Songs.Stop();
                        }
                        else
                        {
                            // KeepMusicThroughFade lasts for one fade-out only and is cleared once
                            // that fade completes.
                            KeepMusicThroughFade = false;
                        }
                    }
                    // Read before the mode is reset on the next line.
                    bool shouldResetVolume = (FadeToBlackMode == 1);
                    // Reset before the callback runs, so a fade that the callback starts is not
                    // cleared afterwards.
                    FadeToBlackMode = 0;
                    if (FadeToBlackOnComplete != null)
                    {
                        // The callback runs once, when the fade completes.
                        FadeToBlackOnComplete();
                    }
                    //reset sound volume
                    if (shouldResetVolume)
                    {
                        // Only sound effects are restored to full; SongVolume is left where the
                        // fade put it.
                        MasterVolume.SoundEffectVolume = 1.0f;
                    }
                }
            }

            //Go back to map
            if (IsStartHeld() && ActiveMapPlanetIndex >= 0 && MapRocketCollection.GameObjectsList[0].AllowInput)
            {
                // Returning from a map planet is blocked for ActiveMapPlanetIndex 3 and above in
                // trial mode.
                bool allowLevel = true;

                if (Guide.IsTrialMode && ActiveMapPlanetIndex >= 3)
                {
                    allowLevel = false;
                }

                if (allowLevel)
                {
                    // Input is switched off before MapDone, so holding Start does not fire this
                    // again next frame.
                    MapRocketCollection.GameObjectsList[0].AllowInput = false;
                    MapDone();
                }
                else if (DemoModeTextTime == 0)
                {
                    DemoModeTextTime = 3.0f;
                }
            }

            //Go back to menu
            if (CurrentLevelIndex >= 0 || CurrentLevelIndex == -2 || CurrentLevelIndex == -4)
            {
                // The menu opens only when no fade is running and the screen is fully clear. Start
                // opens it only when no map planet is active, since Start on a planet is handled
                // above.
                if ((!ShowMainMenu && FadeToBlackMode == 0 && FadeToBlackAlpha == 0) && (IsBackHeld() || (IsStartHeld() && ActiveMapPlanetIndex < 0)))
                {
                    // Pausing also fades the master volume down a few lines below.
                    Core.Paused = true;

                    ShowMainMenu = true;
                    MainMenuActive = true;
                    // The menu opens with item 2 highlighted.
                    SelectedMainMenuItem = 2;
                }
            }

            //main menu
            if (ShowMainMenu)
            {
                // Runs every frame the menu is shown, including the frame it was opened.
                ProcessMainMenu();
            }

            //Fade sound in a out if paused or switching app
            if (Core.Paused || !IsActive) { MasterVolume.Volume -= 0.75f * Core.TimeElapsed; }
            else { MasterVolume.Volume += 0.75f * Core.TimeElapsed; }

            //take off on map
            if (IsWarpHeld() && !ShowMainMenu && !MainMenuActive && CurrentLevelIndex == -2 && PlayerStats.WarpDriveB && MapRocketCollection.GameObjectsList[0].AllowInput)
            {
                MapRocketCollection.GameObjectsList[0].AllowInput = false;
                WarpFromMap();
            }

            //end game
            if (IsStartHeld() && CurrentLevelIndex == -5 && (Core.GameObjects.GameObjectCollections[typeof(EndingShip)] as cGameObjectCollection<EndingShip>).GameObjectsList[0].ActionTime > 20 && FadeToBlackMode == 0)
            {
                // Start is accepted only after the first EndingShip's ActionTime passes 20, and
                // only when no fade is running.
                FadeToBlack(1.0f, ShowTitleScreen);
            }

            //show splash screen
            if (CurrentLevelIndex == -3)
            {
                // Counts time while CurrentLevelIndex is -3.
                SplashScreenTime += Core.TimeElapsed;

                if (FadeToBlackMode == 0)
                {
                    // Start, Fire, Jump or 4 seconds elapsed triggers the half-second fade. The
                    // FadeToBlackMode check keeps it from restarting every frame.
                    if (IsStartHeld() || IsFireHeld() || IsJumpHeld() || (SplashScreenTime >= 4.0f))
                    {
                        // Keeps SongVolume untouched and skips Songs.Stop for this fade.
                        KeepMusicThroughFade = true;
                        FadeToBlack(0.5f, ShowTitleScreen);
                    }
                }
            }

            //deal with players attached to lifts
            for (int i = 0; i < PlayerCollection.GameObjectsList.Length; i++)
            {
                Player NewPlayer = PlayerCollection.GameObjectsList[i];

                if (!NewPlayer.Invisible)
                {
                    if (NewPlayer.GotOnLift)
                    {
                        MoonLift ML = MoonLiftCollection.GameObjectsList[NewPlayer.LiftID];

                        // The rider stands at the lift's Y, offset along X by LiftOffsetX.
                        Vector2 TempLocation = new Vector2(ML.Location.X + NewPlayer.LiftOffsetX, ML.Location.Y);
                        if (!PlayerCollection.GameObjectsList[i].Layer.AreOverlappedTilesSolid(TempLocation.X + NewPlayer.CollisionBox.X1,
                                                                                TempLocation.Y + NewPlayer.CollisionBox.Y1,
                                                                                TempLocation.X + NewPlayer.CollisionBox.X2,
                                                                                TempLocation.Y + NewPlayer.CollisionBox.Y2)
                                                                                )
                        {
                            PlayerCollection.GameObjectsList[i].Location = TempLocation;
                        }
                        else
                        {
                            //put the player in a reasonable position
                            float StartLiftOffsetX = NewPlayer.LiftOffsetX;
                            bool foundSpot = false;
                            // Tries offsets in the order +0, -0, +1, -1 … +4, -4 and keeps the
                            // first one where the collision box overlaps no solid tile. With a
                            // start of 10 it tries 10, 10, 11, 9, 12, 8 … 14, 6.
                            for (int y = 0; y < 5; y++)
                            {
                                NewPlayer.LiftOffsetX = StartLiftOffsetX + y;
                                TempLocation = new Vector2(ML.Location.X + NewPlayer.LiftOffsetX, ML.Location.Y);
                                if (!PlayerCollection.GameObjectsList[i].Layer.AreOverlappedTilesSolid(TempLocation.X + NewPlayer.CollisionBox.X1,
                                                                                        TempLocation.Y + NewPlayer.CollisionBox.Y1,
                                                                                        TempLocation.X + NewPlayer.CollisionBox.X2,
                                                                                        TempLocation.Y + NewPlayer.CollisionBox.Y2)
                                                                                        )
                                {
                                    foundSpot = true;
                                    break;
                                }

                                NewPlayer.LiftOffsetX = StartLiftOffsetX - y;
                                TempLocation = new Vector2(ML.Location.X + NewPlayer.LiftOffsetX, ML.Location.Y);
                                if (!PlayerCollection.GameObjectsList[i].Layer.AreOverlappedTilesSolid(TempLocation.X + NewPlayer.CollisionBox.X1,
                                                                                        TempLocation.Y + NewPlayer.CollisionBox.Y1,
                                                                                        TempLocation.X + NewPlayer.CollisionBox.X2,
                                                                                        TempLocation.Y + NewPlayer.CollisionBox.Y2)
                                                                                        )
                                {
                                    foundSpot = true;
                                    break;
                                }
                            }
                            // On success, only the new LiftOffsetX is stored; Location is not
                            // moved in this branch.
                            if (foundSpot)
                            {
                                PlayerCollection.GameObjectsList[i] = NewPlayer;
                            }
                            else
                            {
                                // If all tries are solid, the player is detached from the lift and
                                // keeps their current location.
                                PlayerCollection.GameObjectsList[i].LiftID = -1;
                            }
                        }

                        PlayerCollection.GameObjectsList[i].GotOnLift = false;
                    }
                    else if (NewPlayer.LiftID != -1)
                    {
                        MoonLift ML = MoonLiftCollection.GameObjectsList[NewPlayer.LiftID];

                        // Recomputed every frame, so a rider walking along the lift keeps their
                        // new relative position.
                        PlayerCollection.GameObjectsList[i].LiftOffsetX = NewPlayer.Location.X - ML.Location.X;
                        // Touching means the player's Y is within 0.01 of the lift's Y and their
                        // collision boxes overlap horizontally.
                        bool TouchingPlayer = ((NewPlayer.Location.Y >= ML.Location.Y - 0.01f) && (NewPlayer.Location.Y <= ML.Location.Y + 0.01f) && (NewPlayer.Location.X + NewPlayer.CollisionBox.X2 >= ML.Location.X + ML.CollisionBox.X1) && (NewPlayer.Location.X + NewPlayer.CollisionBox.X1 <= ML.Location.X + ML.CollisionBox.X2));
                        if (!TouchingPlayer)
                        {
                            // Walking off the edge or leaving the lift's height detaches the
                            // player.
                            PlayerCollection.GameObjectsList[i].LiftID = -1;
                        }
                    }
                }
            }

            //lava bubble code
            if (CurrentLevelIndex >= 0 && (PrimaryLayer.TileMap.TileSet == Core.TileSets.GetItem("fire")) && (!Core.Paused))
            {
                // Each slot is measured in intervals, so it drops by 1 per TimeBetweenLavaBubbles.
                // With an interval of 2 and 0.5 s elapsed, it drops by 0.25.
                for (int i = 0; i < LavaBubbleTime.Length; i++)
                {
                    LavaBubbleTime[i] -= Core.TimeElapsed / TimeBetweenLavaBubbles;
                }

                // Tiles are scanned on layer 2, but bubbles are added to PrimaryLayer.
                cLayer NewLayer = CurrentLevel.Layers[2];

                Rect2D ScreenBounds = MainCamera.LayerSpaceBounds[2];
                // Widens the view by 480 to the left, right and below, and by 240 above, so
                // bubbles spawn off screen before they come into view.
                ScreenBounds = new Rect2D(ScreenBounds.X - 480, ScreenBounds.Y - 240, ScreenBounds.W + 960, ScreenBounds.H + 720);

                cTileMapTile[,] Map = NewLayer.TileMap.Map;
                cTileSet TileSet = NewLayer.TileMap.TileSet;

                int MapWidth = NewLayer.TileMap.Width;
                int MapHeight = NewLayer.TileMap.Height;

                // Integer division truncates toward zero, so 1 is subtracted for negative
                // coordinates. X = -100 with 64-wide tiles gives -1 - 1 = -2.
                int StartX = (int)ScreenBounds.X / TileSet.TileWidth - ((ScreenBounds.X < 0) ? 1 : 0);
                int StartY = (int)ScreenBounds.Y / TileSet.TileHeight - ((ScreenBounds.Y < 0) ? 1 : 0);
                int EndX = (int)(ScreenBounds.X + ScreenBounds.W) / TileSet.TileWidth - ((ScreenBounds.X + ScreenBounds.W < 0) ? 1 : 0);
                int EndY = (int)(ScreenBounds.Y + ScreenBounds.H) / TileSet.TileHeight - ((ScreenBounds.Y + ScreenBounds.H < 0) ? 1 : 0);
                // Clamping keeps every scanned cell inside the map.
                if (StartX < 0) { StartX = 0; }
                if (EndX >= MapWidth) { EndX = MapWidth - 1; }
                if (StartY < 0) { StartY = 0; }
                if (EndY >= MapHeight) { EndY = MapHeight - 1; }

                for (int y = StartY; y <= EndY; y++)
                {
                    for (int x = StartX; x <= EndX; x++)
                    {
                        // For negative x this wraps around the map width. For example, x = -1 with
                        // width 10 gives ((0 % 10) - 1) + 10 = 9.
                        int Mapx = (x < 0) ? ((((x + 1) % MapWidth) - 1) + MapWidth) : (x % MapWidth);
                        int MapY = (y < 0) ? ((((y + 1) % MapHeight) - 1) + MapHeight) : (y % MapHeight);

                        if (Map[Mapx, MapY].TileID == 211)
                        {
                            // A tile with ID 211 spawns a bubble when it is in the last scanned
                            // row or the tile below has TileID ushort.MaxValue, and its column's
                            // timer slot (Mapx modulo the slot count) has run out.
                            if (((y == EndY) || (Map[Mapx, MapY + 1].TileID == ushort.MaxValue)) && (LavaBubbleTime[Mapx % LavaBubbleTime.Length] <= 0))
                            {
                                LavaBubble NewLavaBubble = new LavaBubble();
                                NewLavaBubble.Scale = Core.RandomFloatRange(0.5f, 0.5f + (0 * 0.05f));

                                // Walks up the column while tiles have ID 211 to find the top of
                                // the run.
                                int TempY = y - 1;
                                while ((TempY >= 0) && (Map[x, TempY].TileID == 211))
                                {
                                    TempY--;
                                }

                                // PopY lies 12 pixels below the top edge of the run. With 32-pixel
                                // tiles and the run starting at row 5, TempY ends at 4 and PopY is
                                // 5 * 32 + 12 = 172.
                                NewLavaBubble.PopY = (TempY + 1) * TileSet.TileHeight + 12;

                                // X is random within the tile, between 15 from its left edge and
                                // TileWidth - 30; Y is 15 below the tile's bottom edge.
                                NewLavaBubble.Location = new Vector2((x * TileSet.TileWidth) + Core.RandomFloatRange(15, TileSet.TileWidth - 30), ((y + 1) * TileSet.TileHeight) + 15);
                                Core.GameObjects.AddGameObject<LavaBubble>(ref NewLavaBubble, PrimaryLayer);
                            }
                        }


                    }
                }

                for (int i = 0; i < LavaBubbleTime.Length; i++)
                {
                    // Expired slots are raised by whole intervals and keep the fraction, so -0.3
                    // becomes 0.7. Every column that shares a slot spawns in the same frame.
                    while (LavaBubbleTime[i] <= 0)
                    {
                        LavaBubbleTime[i]++;
                    }
                }
            }

            //start end boss fight
            if (CurrentLevelIndex == -4 && FadeToBlackMode == 0 && (Core.GameObjects.GameObjectCollections[typeof(EndBoss)] as cGameObjectCollection<EndBoss>).GameObjectsList[0].CurrentAction == eEndBossAction.None && (Core.GameObjects.GameObjectCollections[typeof(EndBoss)] as cGameObjectCollection<EndBoss>).GameObjectsList[0].ActionTime >= 4)
            {
                // Rocket input is switched back on as the fade from black into the boss fight
                // begins.
                MapRocketCollection.GameObjectsList[0].AllowInput = true;
                FadeFromBlack(1.0f, StartEndBossFight);
            }

            //count mission time
            if (CurrentLevelIndex >= 0 || CurrentLevelIndex == -4 && FadeToBlackMode == 0)
            {
                if (!Core.Paused)
                {
                    // Since && binds tighter than ||, the fade check applies only to index -4;
                    // levels 0 and above count time even during fades.
                    PlayerStats.TotalTimeSpent += Core.UpdateTime.ElapsedGameTime.TotalSeconds;
                }
            }

            DemoModeTextTime = Math.Max(DemoModeTextTime - Core.TimeElapsed, 0);
            PlayerAdviceTime = Math.Max(PlayerAdviceTime - Core.TimeElapsed, 0);
            ShowIntroMessageTime = Math.Max(ShowIntroMessageTime - Core.TimeElapsed, 0);

            ShowGuideMessage();
        }
    }
}
