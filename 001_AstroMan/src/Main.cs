/*
 * Holds the core of the game class: startup and content loading, the per-frame update and draw
 * hand-off to Core, level loading and unloading, input helpers, the pause and title menus, and
 * save-device cleanup. Every input helper first checks a keyboard key and then the one gamepad
 * chosen by IsActivePlayerAssigned, so the menus and the game read both in the same way. Update
 * runs any pending level load before Core.Update, and LoadNewLevel always unloads the current
 * level first, then passes the result to ProcessNewLevel and the camera. ProcessMainMenu and
 * ProcessSubMenu share SelectWasHeld and CurrentLevelIndex, which decide which items appear and
 * what Exit does.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Quail2D;
using System.Xml.Serialization;
using EasyStorage;
#endregion

namespace AstroMan
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public partial class Main : Game
    {
        /// <summary>
        /// Flash duration expressed in seconds: 200 / 1000 = 0.2.
        /// </summary>
        public const float EnemyFlashLength = 200f / 1000f;
        
        /// <summary>
        /// Set in the constructor so static code can reach the running game object.
        /// </summary>
        public static Main Instance;

        bool NextLevelHeld = false;
        bool GodModeHeld = false;
        public static cCamera MainCamera;
        public static cLevel CurrentLevel;

        public static Effect FlashEffect;
        public static Effect SpriteEchoEffect;

        public static cGameObjectCollection<Player> PlayerCollection;
        public static cGameObjectCollection<PlayerBullet> PlayerBulletCollection;
        public static cGameObjectCollection<PowerUp> PowerUpCollection;
        public static cGameObjectCollection<MoonLift> MoonLiftCollection;
        public static cGameObjectCollection<CheckPoint> CheckPointCollection;
        public static cGameObjectCollection<ShipPart> ShipPartCollection;
        public static cGameObjectCollection<MapRocket> MapRocketCollection;
        public static cGameObjectCollection<MapRocketBullet> MapRocketBulletCollection;
        public static cGameObjectCollection<MapPlanet> MapPlanetCollection;
        public static cGameObjectCollection<MapPlanetAsteroid> MapPlanetAsteroidCollection;
        public static cGameObjectCollection<MapAsteroid> MapAsteroidCollection;
        public static cGameObjectCollection<RedEnergyBullet> RedEnergyBulletCollection;
        public static cGameObjectCollection<Crab> CrabCollection;
        public static cGameObjectCollection<WallBug> WallBugCollection;
        public static cGameObjectCollection<WallBugBullet> WallBugBulletCollection;
        public static cGameObjectCollection<Caterpillar> CaterpillarCollection;
        public static cGameObjectCollection<MiniFloat> MiniFloatCollection;
        public static cGameObjectCollection<Swooper> SwooperCollection;
        public static cGameObjectCollection<ThwompWorm> ThwompWormCollection;
        public static cGameObjectCollection<Lamprey> LampreyCollection;
        public static cGameObjectCollection<TurretBug> TurretBugCollection;
        public static cGameObjectCollection<MapUfo> MapUFOCollection;
        public static cGameObjectCollection<TitleScreenShip> TitleScreenShipCollection;
        public static cGameObjectCollection<GreenNose> GreenNoseCollection;
        public static cGameObjectCollection<GreenNoseBullet> GreenNoseBulletCollection;

        /// <summary>
        /// Cleared by DestroySaveDevice, which disposes and unregisters whichever device kind is
        /// held here.
        /// </summary>
        public static ISaveDevice SaveDevice;
        public static PlayerStats OldPlayerStats = null;
        /// <summary>
        /// Update refreshes this only while the player collection holds exactly one player, so
        /// after that player is removed it still refers to the last one seen.
        /// </summary>
        public static Player PlayerCopy;
        public static bool GameSaveAvailable = false;

        cSpriteSheet PlayerStatsSheet;
        SpriteFont PlayerStatsFont;

        Texture2D MainMenuTexture;
        SpriteFont MainMenuFont;
        
        cSpriteSheet ShipStatusTitleSheet;
        cSpriteSheet ShipStatusMainSheet;
        cSpriteSheet ShipStatusItemsSheet;
        cSpriteSheet ShipStatusPartsSheet;

        cSpriteSheet PlayerAdviceSheet;

        cSpriteSheet IntroMessageSheet;

        cSpriteSheet SaveLoadSheet;

        cSpriteSheet GameDifficultySheet;

        cLayer PrimaryLayer;
        cSpriteSheet QuailLogoSheet;

        Texture2D TitleScreenAtmosphere;
        Texture2D TitleScreenNebula;
        Texture2D TitleScreenStarField;
        Texture2D TitleScreenPlanet;
        Texture2D TitleScreenTitle;
        cSpriteSheet TitleScreenShipSheet;
        Effect TitleScreenAtmosphereEffect;
        Effect TitleScreenStarFieldEffect;

        Texture2D MapStarField;
        Texture2D MapNebula;
        Effect MapStarFieldEffect;
        Effect MapNebulaEffect;
        Effect MapGravityFieldEffect;
        Effect EndBossGravityFieldEffect;
       
        cSpriteSheet PlanetInfoSheet;

        cSpriteSheet EndPicsSheet;

        cSpriteSheet CreditsSheet;

        cSpriteSheet MissionReportSheet;

        Texture2D MoonStarFieldStatic;
        Texture2D MoonStarField;
        Effect MoonStarFieldEffect;
        Effect MoonAtmosphereEffect;

        Texture2D PurpleStarField;
        Effect PurpleStarFieldEffect;

        Texture2D LightSourceTexture;
        Effect BrightnessOpacityEffect;

        Texture2D FireStarField;
        Effect FireAtmosphereEffect;
        Effect FireStarFieldEffect;
        Effect LavaEffect;


        /// <summary>
        /// Thirteen fractions between 0 and 1, stored as listed.
        /// </summary>
        float[] LavaBubbleTime = new float[] { 0.75f, 0.25f, 0.6f, 0.35f, 0.9f, 0.5f, 0.1f, 0.8f, 0.4f, 0.67f, 0.15f, 0.85f, 0.3f };
        float TimeBetweenLavaBubbles = 5;

        public bool ShowMainMenu = false;
        public bool MainMenuActive = false;
        public bool SubMenuActive = false;
        public float MainMenuOpacity = 1;
        int SelectedMainMenuItem = 0;
        int SelectedSubMenuItem = 0;
        float SelectedMainMenuTime = 0;
        float SelectedSubMenuTime = 0;
        float MainMenuButtonTime = 0;
        float SubMenuButtonTime = 0;
        int MainMenuLastButton = -1;
        int SubMenuLastButton = -1;
        /// <summary>
        /// While this is anything other than SubMenuModes.None, ProcessMainMenu forwards each call
        /// to ProcessSubMenu instead of handling the main menu.
        /// </summary>
        int MainMenuSubMenuMode = SubMenuModes.None;


        public int FadeToBlackMode = 0;
        float FadeToBlackTime = 0;
        float FadeToBlackLength = 1 / 3f;
        float FadeToBlackAlpha = 0;
        dEventComplete FadeToBlackOnComplete;
        bool KeepMusicThroughFade = false;

        float NightDarknessAmount = 0;


        bool ExitedToMap = false;

        bool WantToSave = false;
        bool WantToLoad = false;
        bool StorageDeviceDisconnected = false;
        bool WantToShowGuide = false;
        bool WantToCreateNewGame = false;
        bool WantToContinueGame = false;
        SignedInGamer ActiveGamer;
        
        bool NoSave = false;

        /// <summary>
        /// Chooses the gamepad all other helpers read. Until a pad is chosen, it scans
        /// PlayerIndexes in order, and the first connected pad with any button from GamePadButtons
        /// down becomes the active pad. Once chosen, the index is never cleared here; the method
        /// only reports false while that pad is disconnected, so other pads are ignored even if
        /// they are pressed.
        /// </summary>
        public static bool IsActivePlayerAssigned()
        {
            if (!ActivePlayerIndex.HasValue)
            {
                foreach (PlayerIndex playerIndex in PlayerIndexes)
                {
                    GamePadState playerState = GamePad.GetState(playerIndex);
                    if (playerState.IsConnected)
                    {
                        foreach (Buttons button in GamePadButtons)
                        {
                            if (playerState.IsButtonDown(button))
                            {
                                ActivePlayerIndex = playerIndex;
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            else
            {
                // An assigned pad that has been unplugged makes every gamepad check fail, while
                // keyboard checks in the helpers still work.
                if (!GamePad.GetState(ActivePlayerIndex.Value).IsConnected)
                {
                    return false;
                }
                return true;
            }
        }

        public static bool IsStartHeld()
        {
            // The keyboard is checked before any pad, so Enter works even when no pad has been
            // assigned.
            if (Keyboard.GetState().IsKeyDown(Keys.Enter))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                if (GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.Start))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsBackHeld()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Escape))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                if (GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.Back))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsLeftHeld()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Left))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                GamePadState playerState = GamePad.GetState(ActivePlayerIndex.Value);
                if (playerState.IsButtonDown(Buttons.DPadLeft) || GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickLeft))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsUpHeld()
        {
            return IsUpHeld(false,false);
        }

        /// <summary>
        /// LessSensitive replaces the library's thumbstick-up button test with an explicit
        /// threshold: the left stick must reach Y of 0.8 or more, so a stick at 0.5 counts as up
        /// without the flag but not with it. NoAnalog ignores the stick completely, leaving only
        /// the Up key and the D-pad.
        /// </summary>
        public static bool IsUpHeld(bool LessSensitive, bool NoAnalog)
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Up))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                GamePadState playerState = GamePad.GetState(ActivePlayerIndex.Value);
                if (playerState.IsButtonDown(Buttons.DPadUp) || (!NoAnalog && (LessSensitive ? GamePad.GetState(ActivePlayerIndex.Value).ThumbSticks.Left.Y >= 0.8f : GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickUp))))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsRightHeld()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Right))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                GamePadState playerState = GamePad.GetState(ActivePlayerIndex.Value);
                if (playerState.IsButtonDown(Buttons.DPadRight) || GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickRight))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsDownHeld()
        {
            return IsDownHeld(false);
        }

        /// <summary>
        /// Same rule as the upward check, but negative: with LessSensitive the left stick must
        /// reach Y of -0.8 or below. This overload has no option to ignore the analog stick.
        /// </summary>
        public static bool IsDownHeld(bool LessSensitive)
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Down))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                GamePadState playerState = GamePad.GetState(ActivePlayerIndex.Value);
                if (playerState.IsButtonDown(Buttons.DPadDown) || (LessSensitive ? GamePad.GetState(ActivePlayerIndex.Value).ThumbSticks.Left.Y <= -0.8f : GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.LeftThumbstickDown)))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsJumpHeld()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Z))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                if (GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.A))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsFireHeld()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.X))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                GamePadState playerState = GamePad.GetState(ActivePlayerIndex.Value);
                if (playerState.IsButtonDown(Buttons.B) || GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.X))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Thrust reads Up with both options set, so only the Up key or D-pad up counts and tilting
        /// the stick does not thrust. The jump input and the right trigger also count.
        /// </summary>
        public static bool IsShipThrustHeld()
        {
            if (IsUpHeld(true,true) || IsJumpHeld())
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                if (GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.RightTrigger))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsWarpHeld()
        {
            if (Keyboard.GetState().IsKeyDown(Keys.Y))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                if (GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.Y))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Select covers both the jump inputs (Z, A) and one of the fire inputs (X, X button), so
        /// the same press can be seen by gameplay code too.
        /// </summary>
        public static bool IsMenuSelectHeld()
        {
            KeyboardState keyboardState = Keyboard.GetState();
            if (keyboardState.IsKeyDown(Keys.X) || Keyboard.GetState().IsKeyDown(Keys.Z))
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                GamePadState playerState = GamePad.GetState(ActivePlayerIndex.Value);
                if (playerState.IsButtonDown(Buttons.X) || GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.A))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Abort is Back or Escape, plus the B button.
        /// </summary>
        public static bool IsMenuAbortHeld()
        {
            if (IsBackHeld())
            {
                return true;
            }
            if (IsActivePlayerAssigned())
            {
                if (GamePad.GetState(ActivePlayerIndex.Value).IsButtonDown(Buttons.B))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Settings for a pending guide message box: title, text, icon, how many choices it offers
        /// and the callbacks for each answer. GuideMessageShow marks it as waiting to be shown.
        /// </summary>
        protected int GuideMessageMultiOption = 0;
        protected string GuideMessageTitle = "";
        protected string GuideMessageText = "";
        protected MessageBoxIcon GuideMessageIcon = MessageBoxIcon.Warning;
        protected dEventComplete GuideMessageOnYes;
        protected dEventComplete GuideMessageOnNo;
        protected dEventComplete GuideMessageOnAbort;
        protected bool GuideMessageShow = false;

        float PlayerAdviceTime = 0;
        int PlayerAdviceIndex = 0;

        float ShowIntroMessageTime = 0;

        float SplashScreenTime = 0;

        public bool Respawn = false;
        float DemoModeTextTime = 0;
        bool SelectWasHeld = false;

        Vector2 PlayerStartPosition = new Vector2(0, 0);

        eGameDifficulty SelectedGameDifficulty = eGameDifficulty.Normal;

        /// <summary>
        /// Static level-flow state read and written from other parts of the game class.
        /// </summary>
        public static bool LevelBossDefeated = false;
        public static int MapLevelToLoad = -1;

        public static int ActiveMapPlanetIndex = 0;

        public static int ChancesSinceLastDrop = 0;

        protected Rect2D LightViewBounds;
        protected Rectangle LightRect;
        protected Point LightRectOffset = new Point(130, 130);
        protected Vector2 LightRectScaleOffset = new Vector2(100, 100);
        protected Vector2 LightScale = new Vector2(1, 1);
        protected Vector2 OldLightScale = new Vector2(1, 1);

        /// <summary>
        /// Order matters here: Instance is set first, and the screen size is written to Core before
        /// Core.Setup runs, so setup sees 1280 by 720.
        /// </summary>
        public Main()
        {
            Instance = this;

            //Create the main game content directory.
            Content.RootDirectory = "Content";

            //Add the gamer services component.
            Components.Add(new GamerServicesComponent(this));

            //Trial mode
            Guide.SimulateTrialMode = false;

            //Initialize the default screen resolution.
            Core.ScreenWidth = 1280;
            Core.ScreenHeight = 720;

            //Prepare the core for game initialization.
            Core.Setup(this);
            Core.BackgroundColor = Color.Black;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            Core.Initialize();
            // The GUI is drawn through Core's after-draw hook, so menus and overlays are drawn
            // after Core has drawn the scene.
            Core.OnDrawAfter = new dOnDrawAfter(DrawGUI);

            base.Initialize();
        }
        
        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Core must load before the game-object collections are created. The camera is built
            // afterwards over the back buffer with no level; LoadNewLevel assigns MainCamera.Level
            // later.
            Core.Load();

            InitializeGameObjects();

            MainCamera = new cCamera(Display.BackBufferRect, null);
            Core.Cameras.Add(MainCamera);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
            Core.Unload();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // BeginningOfUpdate runs on every frame, but level loading, Core.Update and
            // EndOfUpdate are skipped while the window is inactive, so the game freezes when it
            // loses focus.
            BeginningOfUpdate();

            if (base.IsActive == true)
            {
                // A level load requested during the previous frame is done here, before
                // Core.Update, so objects from the old level never update in the same frame as the
                // new one. Resetting to -1 keeps it from loading again.
                if (LevelToLoadIndex >= 0)
                {
                    LoadNewLevel(LevelToLoadIndex);
                    LevelToLoadIndex = -1;
                }

                Core.Update(gameTime);
                if (PlayerCollection.NumberOfObjects == 1)
                {
                    PlayerCopy = PlayerCollection.GameObjectsList[0];
                }

                EndOfUpdate();
            }
            
            // base.Update still runs when the window is inactive, so registered components such as
            // gamer services keep updating. Any exception it throws is swallowed and the frame
            // ends normally.
            try
            {
                base.Update(gameTime);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps CurrentLevelIndex to the name Core.Levels knows it by. Non-negative values index
        /// LevelNames; -1 is Title, -2 Map, -4 EndBoss and -5 End. Any other value, including the
        /// -9 written at the end, unloads nothing. Calling this twice in a row is harmless, because
        /// the second call sees -9.
        /// </summary>
        public void UnloadLevel()
        {
            if (CurrentLevelIndex >= 0)
            {
                Core.Levels.Unload(LevelNames[Main.CurrentLevelIndex]);
            }
            else if (CurrentLevelIndex == -1)
            {
                Core.Levels.Unload("Title");
            }
            else if (CurrentLevelIndex == -2)
            {
                Core.Levels.Unload("Map");
            }
            else if (CurrentLevelIndex == -4)
            {
                Core.Levels.Unload("EndBoss");
            }
            else if (CurrentLevelIndex == -5)
            {
                Core.Levels.Unload("End");
            }
            CurrentLevel = null;
            CurrentLevelIndex = -9;
        }

        /// <summary>
        /// Non-negative indexes search LevelNames, starting at the one requested and wrapping
        /// around, until one loads. Each name is tried at most once. Example with three names and a
        /// request for 2: if 2 fails, index 0 is tried, and if it loads, CurrentLevelIndex becomes
        /// 0. If none load, the index becomes -1 and CurrentLevel stays null. Negative indexes load
        /// nothing here, so CurrentLevel stays null and only the index is set.
        /// </summary>
        public void LoadNewLevel(int NewLevelIndex)
        {
            UnloadLevel();
            if (NewLevelIndex >= 0)
            {
                int LevelsToCheck = LevelNames.Length;
                CurrentLevelIndex = NewLevelIndex;
                while ((CurrentLevel == null) && (LevelsToCheck > 0))
                {
                    CurrentLevel = Core.Levels.Load(LevelNames[CurrentLevelIndex]);

                    if (CurrentLevel == null)
                    {
                        CurrentLevelIndex++;
                        if (CurrentLevelIndex == Main.LevelNames.Length)
                        {
                            CurrentLevelIndex = 0;
                        }
                    }
                    LevelsToCheck--;
                }
                if (CurrentLevel == null)
                {
                    CurrentLevelIndex = -1;
                }
            }
            else
            {
                CurrentLevelIndex = NewLevelIndex;
            }
            // ProcessNewLevel sees the final CurrentLevelIndex, which may differ from the one
            // requested. The camera is pointed at the level only after that call, and GC.Collect
            // then reclaims the unloaded level's objects before play resumes.
            ProcessNewLevel();
            MainCamera.Level = CurrentLevel;
            GC.Collect();
        }

        protected override void Draw(GameTime gameTime)
        {
            Core.Draw(gameTime);

            base.Draw(gameTime);
        }
        
        /// <summary>
        /// Builds a Size by Size texture of random opaque colours. Each channel is Next(1000) /
        /// 1000, so values range from 0 to 0.999. The array is stored row by row at x + y * Size;
        /// with Size 4 there are 16 entries, and texel (1, 2) lands at index 9.
        /// </summary>
        private Texture2D GenerateStaticMap(int Size)
        {
            Color[] Colors = new Color[Size * Size];
            for (int x = 0; x < Size; x++)
            {
                for (int y = 0; y < Size; y++)
                {
                    Colors[x + y * Size] = new Color(new Vector3(((float)Core.RandomNumberGenerator.Next(1000)) / 1000, ((float)Core.RandomNumberGenerator.Next(1000)) / 1000, ((float)Core.RandomNumberGenerator.Next(1000)) / 1000));
                }
            }
            Texture2D NewTexture = new Texture2D(Display.Device, Size, Size, false, SurfaceFormat.Color);
            NewTexture.SetData<Color>(Colors);

            return NewTexture;
        }

        /// <summary>
        /// Reads the up, down, select and abort inputs for the open sub-menu. SelectedSubMenuTime
        /// counts up every call, even while the menu is inactive, and is reset to 0 when the
        /// highlighted item changes, so it measures how long the current item has been highlighted.
        /// </summary>
        protected void ProcessSubMenu()
        {
            SelectedSubMenuTime += Core.TimeElapsed;

            if (!SubMenuActive)
            {
                return;
            }
            int OldSelectedSubMenuItem = SelectedSubMenuItem;
            float MenuButtonWait = 0.5f;
            
            bool MovePrevious = IsUpHeld();
            bool MoveNext = IsDownHeld();
            bool Select = IsMenuSelectHeld();
            bool Abort = IsMenuAbortHeld();
            // Only the difficulty sub-menu has items, three of them; selecting 0, 1 or 2 picks
            // Easy, Normal or Hard.
            int ButtonCount = 0;
            if (MainMenuSubMenuMode == SubMenuModes.DifficultyLevel)
            {
                ButtonCount = 3;
            }
            SubMenuButtonTime -= Core.TimeElapsed;

            // Abort wins over any other input held in the same frame, and it closes the sub-menu
            // through ShowSubMenu.
            if (Abort)
            {
                ShowSubMenu(SubMenuModes.None);
            }
            else if (MovePrevious)
            {
                // Key-repeat rule shared with the main menu: pressing a different direction or
                // Select sets the countdown to 0, so the first press acts at once. Holding the
                // same input acts again only after MenuButtonWait (0.5) of elapsed time has run
                // the countdown back to 0 or below. Releasing every input also sets it to 0, so
                // tapping is never delayed.
                if (SubMenuLastButton != 0)
                {
                    SubMenuLastButton = 0;
                    SubMenuButtonTime = 0;
                }
                if (SubMenuButtonTime <= 0)
                {
                    SelectedSubMenuItem--;
                    if (SelectedSubMenuItem < 0)
                    {
                        SelectedSubMenuItem = ButtonCount - 1;
                    }
                    SubMenuButtonTime = MenuButtonWait;
                }
            }
            else if (MoveNext)
            {
                if (SubMenuLastButton != 1)
                {
                    SubMenuLastButton = 1;
                    SubMenuButtonTime = 0;
                }
                if (SubMenuButtonTime <= 0)
                {
                    SelectedSubMenuItem++;
                    if (SelectedSubMenuItem >= ButtonCount)
                    {
                        SelectedSubMenuItem = 0;
                    }
                    SubMenuButtonTime = MenuButtonWait;
                }
            }
            else if ((Select) && (!SelectWasHeld))
            {
                if (SubMenuLastButton != 2)
                {
                    SubMenuLastButton = 2;
                    SubMenuButtonTime = 0;
                }
                if (SubMenuButtonTime <= 0)
                {
                    if (MainMenuSubMenuMode == SubMenuModes.DifficultyLevel) // Start New Game
                    {
                        switch (SelectedSubMenuItem)
                        {
                            case 0:
                                SelectedGameDifficulty = eGameDifficulty.Easy;
                                break;
                            case 1:
                                SelectedGameDifficulty = eGameDifficulty.Normal;
                                break;
                            case 2:
                                SelectedGameDifficulty = eGameDifficulty.Hard;
                                break;
                        }
                        // The sub-menu is deactivated after NewGame is called.
                        // SelectedGameDifficulty must be set before the call, so NewGame can read
                        // the choice.
                        NewGame();
                        SubMenuActive = false;
                    }
                    SubMenuButtonTime = MenuButtonWait;
                }
            }
            else
            {
                SubMenuButtonTime = 0;
            }
            SelectWasHeld = Select;

            if (SelectedSubMenuItem != OldSelectedSubMenuItem)
            {
                SelectedSubMenuTime = 0;
            }
        }

        /// <summary>
        /// Runs the pause and title menu. Every call first makes all items visible and enabled,
        /// then hides or disables some depending on the current state, so the item list is rebuilt
        /// from scratch each frame.
        /// </summary>
        protected void ProcessMainMenu()
        {
            if (MainMenuSubMenuMode != SubMenuModes.None)
            {
                ProcessSubMenu();
                return;
            }

            SelectedMainMenuTime += Core.TimeElapsed;
            
            if (!MainMenuActive)
            {
                return;
            }
            int OldSelectedMainMenuItem = SelectedMainMenuItem;
            float MenuButtonWait = 0.5f;
            
            bool MovePrevious = IsUpHeld();
            bool MoveNext = IsDownHeld();
            bool Select = IsMenuSelectHeld();

            for (int i = 0; i < MainMenu.Length; i++)
            {
                MainMenu[i].Visible = true;
                MainMenu[i].Enabled = true;
            }

            // Buying needs a signed-in gamer with purchase rights on the active pad, or on pad one
            // if none is assigned. The Buy item, index 3, shows only in trial mode and only when
            // buying is allowed.
            bool CanPurchase = (SignedInGamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] != null) && (SignedInGamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One].Privileges.AllowPurchaseContent);
            bool IsTrialMode = Guide.IsTrialMode;
            MainMenu[3].Visible = (IsTrialMode) && (CanPurchase);
            // Items 4 and 5 lead to the same exit handling, and exactly one of them is visible.
            // Item 4 shows on the title and map screens and for other negative indexes except -4;
            // item 5 shows during a level and on the -4 screen. Because one of them is always
            // visible and enabled, the skipping loops below always find an item to stop on.
            if ((CurrentLevelIndex < 0) && (CurrentLevelIndex != -4))
            {
                MainMenu[5].Visible = false;
            }
            else
            {
                MainMenu[4].Visible = false;
            }
            // On the title screen (-1), Resume is hidden and Continue is enabled only when a save
            // exists and the game is not a trial. Everywhere else, New Game and Continue are
            // hidden.
            if (CurrentLevelIndex == -1)
            {
                MainMenu[2].Visible = false;
                MainMenu[1].Enabled = (GameSaveAvailable) && (!IsTrialMode);
            }
            else
            {
                MainMenu[0].Visible = false;
                MainMenu[1].Visible = false;
            }
            MainMenuButtonTime -= Core.TimeElapsed;
            if (MovePrevious)
            {
                if (MainMenuLastButton != 0)
                {
                    MainMenuLastButton = 0;
                    MainMenuButtonTime = 0;
                }
                if (MainMenuButtonTime <= 0)
                {
                    // Moves the highlight one step, wrapping from the first item to the last, and
                    // keeps going past any hidden or disabled item. Example: from item 2 with item
                    // 1 hidden and item 0 visible, one press lands on item 0.
                    do
                    {
                        SelectedMainMenuItem--;
                        if (SelectedMainMenuItem < 0)
                        {
                            SelectedMainMenuItem = MainMenu.Length - 1;
                        }
                    } while ((!MainMenu[SelectedMainMenuItem].Visible) || (!MainMenu[SelectedMainMenuItem].Enabled));
                    MainMenuButtonTime = MenuButtonWait;
                }
            }
            else if (MoveNext)
            {
                if (MainMenuLastButton != 1)
                {
                    MainMenuLastButton = 1;
                    MainMenuButtonTime = 0;
                }
                if (MainMenuButtonTime <= 0)
                {
                    do
                    {
                        SelectedMainMenuItem++;
                        if (SelectedMainMenuItem >= MainMenu.Length)
                        {
                            SelectedMainMenuItem = 0;
                        }
                    } while ((!MainMenu[SelectedMainMenuItem].Visible) || (!MainMenu[SelectedMainMenuItem].Enabled));
                    MainMenuButtonTime = MenuButtonWait;
                }
            }
            else if ((Select) && (!SelectWasHeld))
            {
                if (MainMenuLastButton != 2)
                {
                    MainMenuLastButton = 2;
                    MainMenuButtonTime = 0;
                }
                if (MainMenuButtonTime <= 0)
                {
                    switch (SelectedMainMenuItem)
                    {
                        case 0: // Start New Game
                            SelectDifficultyLevel();
                            break;
                        case 1: // Continue Game
                            ContinueGame();
                            break;
                        case 2: // Resume Game
                            MainMenuActive = false;
                            ShowMainMenu = false;
                            Core.Paused = false;
                            // The menu's select buttons are the same as jump and fire, so the
                            // player's JumpHeld and WasFireHeld are set to true. The held button
                            // is then treated as a press already in progress rather than a new
                            // one.
                            if (PlayerCollection.NumberOfObjects > 0)
                            {
                                PlayerCollection.GameObjectsList[0].JumpHeld = true;
                                PlayerCollection.GameObjectsList[0].WasFireHeld = true;
                            }
                            break;
                        case 3: // Buy Full Game
                            BuyGame();
                            break;
                        case 4:
                        case 5:
                            // What exiting does depends on where the game is: on the title it
                            // fades out and quits, on the map it returns to the title, on the -4
                            // screen it sets ExitedToMap and loads the map, and inside a level it
                            // exits to the map. Each fade is given its action as the completion
                            // callback, so the action runs only after the fade ends.
                            if (CurrentLevelIndex == -1)
                            {
                                MainMenuActive = false;
                                FadeToBlack(1, new dEventComplete(ExitGame));
                            }
                            else if (CurrentLevelIndex == -2)
                            {
                                FadeToBlack(1, new dEventComplete(ExitToMainMenu));
                            }
                            else if (CurrentLevelIndex == -4)
                            {
                                ExitedToMap = true;
                                FadeToBlack(1, new dEventComplete(LoadMap));
                            }
                            else if (CurrentLevelIndex >= 0)
                            {
                                FadeToBlack(1, new dEventComplete(ExitToMap));
                            }
                            break;
                    }
                    MainMenuButtonTime = MenuButtonWait;
                }
            }
            else
            {
                MainMenuButtonTime = 0;
            }
            SelectWasHeld = Select;

            if (SelectedMainMenuItem != OldSelectedMainMenuItem)
            {
                SelectedMainMenuTime = 0;
            }
        }

        protected void ExitGame()
        {
            Exit();
        }


        /// <summary>
        /// Disposes the EasyStorage container when the device is that type, then removes the device
        /// from the game's components, since both device kinds are registered there. Clearing the
        /// field afterwards makes another call do nothing.
        /// </summary>
        protected void DestroySaveDevice()
        {
            if (SaveDevice != null)
            {
                if (SaveDevice is EasyStorage.SaveDevice)
                {
                    (SaveDevice as EasyStorage.SaveDevice).DisposeContainer();
                }
                if (SaveDevice is PlayerSaveDevice)
                {
                    Components.Remove(SaveDevice as PlayerSaveDevice);
                }
                else if (SaveDevice is SharedSaveDevice)
                {
                    Components.Remove(SaveDevice as SharedSaveDevice);
                }
                SaveDevice = null;
            }

        }

        /// <summary>
        /// Any exception from the device, including calling this while SaveDevice is null, is
        /// caught and reported as the file not existing.
        /// </summary>
        protected bool FileExists(string ContainerName, string FileName)
        {
            try
            {
                return (SaveDevice.FileExists(ContainerName, FileName));
            }
            catch
            {
            }
            return false;
        }
    }
}
