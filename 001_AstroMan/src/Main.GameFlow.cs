/*
 * Runs the game's flow between the title screen, menus, storage-device selection, saving and
 * loading, levels, the map, the end boss and the ending, as part of the Main game class. Menu
 * actions first check for a signed-in gamer. If none is signed in, they open the sign-in guide and
 * set Want flags that BeginningOfUpdate acts on once the guide has closed. Saving and loading are
 * also deferred: the level is unloaded, WantToSave or WantToLoad is set, and the next
 * BeginningOfUpdate does the work. Each save device gets event handlers that pick the flow after a
 * device is chosen, and these handlers are rewired once a game starts so that later selections use
 * the save path. Special screens are negative indices passed to LoadNewLevel, such as -1 for the
 * title, -2 for the map, -4 for the end boss and -5 for the ending.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Quail2D;
using System.IO;
using System.Xml.Serialization;

namespace AstroMan
{
    public partial class Main : Game
    {
        #region SharedSaveDevice
        /// <summary>
        /// Wraps SaveDevice.Save so that any exception also returns false, and callers handle a
        /// thrown error the same way as a failed save.
        /// </summary>
        protected bool Save(string ContainerName, string FileName, EasyStorage.FileAction SaveAction)
        {
            try
            {
                return SaveDevice.Save(ContainerName, FileName, SaveAction);
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Same as Save but for loading: any exception from SaveDevice.Load becomes a false result.
        /// </summary>
        protected bool Load(string ContainerName, string FileName, EasyStorage.FileAction LoadAction)
        {
            try
            {
                return SaveDevice.Load(ContainerName, FileName, LoadAction);
            }
            catch { }
            return false;
        }
        #endregion
        #region MainMenu
        /// <summary>
        /// Drops the current save device and gamer, so the next new or continued game has to pick
        /// both again, then loads the title level (-1) and fades it in.
        /// </summary>
        protected void ShowTitleScreen()
        {
            DestroySaveDevice();
            ActiveGamer = null;
            GameSaveAvailable = true;
            LoadNewLevel(-1);

            FadeFromBlack(1, null);
        }
        /// <summary>
        /// Passing -1 only records the mode and leaves SubMenuActive untouched. StartGame runs once
        /// the fade to black completes.
        /// </summary>
        public void TitleDone()
        {
            ShowSubMenu(-1);
            FadeToBlack(1, StartGame);
        }
        /// <summary>
        /// A negative Mode only stores the mode. A mode of 0 or more opens the submenu and restarts
        /// its timers, and mode 0 also preselects item 1.
        /// </summary>
        protected void ShowSubMenu(int Mode)
        {
            MainMenuSubMenuMode = Mode;
            if (Mode >= 0)
            {
                SubMenuActive = true;
                SubMenuButtonTime = 0;
                SelectedSubMenuTime = 0f;
                SelectedMainMenuTime = 0f;
                if (Mode == 0)
                    SelectedSubMenuItem = 1;
            }
        }
        protected void SelectDifficultyLevel()
        {
            ShowSubMenu(0);
        }
        /// <summary>
        /// With nobody signed in at the active index (Player One when ActivePlayerIndex is null),
        /// this opens sign-in and leaves WantToCreateNewGame for BeginningOfUpdate to finish after
        /// the guide closes.
        /// </summary>
        protected void NewGame()
        {
            MainMenuActive = false;
            if (Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] == null)
            {
                Guide.ShowSignIn(1, false);
                WantToShowGuide = true;
                WantToCreateNewGame = true;
            }
            else
            {
                NewSaveGame(true);
            }
        }
        /// <summary>
        /// NewGame true wires the new-game handlers, where an existing save asks before
        /// overwriting. False wires the save-path handlers, which ask overwrite, another device or
        /// abort. A signed-in gamer gets a PlayerSaveDevice and otherwise a SharedSaveDevice is
        /// used. Both are added to Components, prompt for a device and become SaveDevice.
        /// </summary>
        protected void NewSaveGame(bool NewGame)
        {
            EasyStorage.PlayerSaveDevice PlayerSaveDevice;
            if (Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] != null)
            {
                ActiveGamer = Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One];
                // create a player specific save device
                PlayerSaveDevice = new EasyStorage.PlayerSaveDevice(ActivePlayerIndex ?? PlayerIndex.One);
                Components.Add(PlayerSaveDevice);
                if (NewGame)
                    PlayerSaveDevice.DeviceSelected += new EventHandler(SharedSaveDeviceNew_DeviceSelected);
                else PlayerSaveDevice.DeviceSelected += new EventHandler(SharedSaveDeviceNewSave_DeviceSelected);
                if (NewGame)
                    PlayerSaveDevice.DeviceSelectorCanceled +=
                        new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceNew_DeviceSelectorCanceled);
                else PlayerSaveDevice.DeviceSelectorCanceled +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceNewSave_DeviceSelectorCanceled);
                // Both device kinds share one disconnect handler, so losing storage is handled the
                // same way whichever flow created the device.
                PlayerSaveDevice.DeviceDisconnected +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDevice_DeviceDisconnected);
                PlayerSaveDevice.PromptForDevice();
                SaveDevice = PlayerSaveDevice;
            }
            else
            {
                // create a shared save device
                EasyStorage.SharedSaveDevice SharedSaveDevice = new EasyStorage.SharedSaveDevice();

                // Attach the device to the game
                Components.Add(SharedSaveDevice);

                // handle the events for the device
                if (NewGame)
                    SharedSaveDevice.DeviceSelected += new EventHandler(SharedSaveDeviceNew_DeviceSelected);
                else SharedSaveDevice.DeviceSelected += new EventHandler(SharedSaveDeviceNewSave_DeviceSelected);
                if (NewGame)
                    SharedSaveDevice.DeviceSelectorCanceled +=
                        new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceNew_DeviceSelectorCanceled);
                else SharedSaveDevice.DeviceSelectorCanceled +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceNewSave_DeviceSelectorCanceled);
                SharedSaveDevice.DeviceDisconnected +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDevice_DeviceDisconnected);

                // Prompt the user to select a device
                SharedSaveDevice.PromptForDevice();
                SaveDevice = SharedSaveDevice;
            }
        }
        #endregion
        #region GuideMessages
        /// <summary>
        /// Three buttons (Yes, No, Abort). Each callback fires for the button at the same position.
        /// </summary>
        public void ShowGuideMessage(string Title, string Text, MessageBoxIcon Icon,
            dEventComplete OnYes, dEventComplete OnNo, dEventComplete OnAbort)
        {
            ShowGuideMessageInternal(2, Title, Text, Icon, OnYes, OnNo, OnAbort);
        }
        /// <summary>
        /// Two buttons (Yes, No). Closing the box without a choice also runs OnNo.
        /// </summary>
        public void ShowGuideMessage(string Title, string Text, MessageBoxIcon Icon,
           dEventComplete OnYes, dEventComplete OnNo)
        {
            ShowGuideMessageInternal(1, Title, Text, Icon, OnYes, OnNo, null);
        }
        /// <summary>
        /// A single Ok button, with the two callbacks in the first two slots: OnOk runs when the
        /// button is pressed, and OnAbort runs when the box closes with no button chosen.
        /// </summary>
        public void ShowGuideMessageOkAbort(string Title, string Text, MessageBoxIcon Icon,
           dEventComplete OnOk, dEventComplete OnAbort)
        {
            ShowGuideMessageInternal(0, Title, Text, Icon, OnOk, OnAbort, null);
        }
        public void ShowGuideMessage(string Title, string Text, MessageBoxIcon Icon,
           dEventComplete OnDone)
        {
            ShowGuideMessageInternal(0, Title, Text, Icon, OnDone, null, null);
        }
        public void ShowGuideMessage(string Title, string Text, MessageBoxIcon Icon)
        {
            ShowGuideMessage(Title, Text, Icon, null);
        }

        /// <summary>
        /// The message is stored in fields before it is shown, so a failed attempt leaves it
        /// pending and a later call to the parameterless overload can show it again.
        /// </summary>
        protected void ShowGuideMessageInternal(int MultiOption, string Title, string Text, MessageBoxIcon Icon,
            dEventComplete OnYes, dEventComplete OnNo, dEventComplete OnAbort)
        {
            GuideMessageMultiOption = MultiOption;
            GuideMessageShow = true;
            GuideMessageTitle = Title;
            GuideMessageText = Text;
            GuideMessageIcon = Icon;
            GuideMessageOnYes = OnYes;
            GuideMessageOnNo = OnNo;
            GuideMessageOnAbort = OnAbort;
            ShowGuideMessage();
        }
        /// <summary>
        /// GuideMessageShow is cleared only after BeginShowMessageBox succeeds. If it throws, the
        /// exception is swallowed and the message stays pending.
        /// </summary>
        protected void ShowGuideMessage()
        {
            if (!GuideMessageShow)
                return;
            try
            {
                // Mode 0 or below shows "Ok", mode 2 shows Yes/No/Abort and mode 1 shows Yes/No.
                // The callbacks travel as the async state in button order, and button 0 is the
                // default.
                Guide.BeginShowMessageBox(GuideMessageTitle, GuideMessageText,
                     (GuideMessageMultiOption <= 0 ? new string[] { "Ok" } :
                        (GuideMessageMultiOption == 2 ? new string[] { "Yes", "No", "Abort" } : new string[] { "Yes", "No" })),
                        0, GuideMessageIcon, MessageBoxClosed, new dEventComplete[]{
                    GuideMessageOnYes, GuideMessageOnNo, GuideMessageOnAbort});
                GuideMessageShow = false;
            }
            catch { }
        }
        /// <summary>
        /// Reads GuideMessageMultiOption as it is when the box closes. With several options, button
        /// 0 runs slot 0 and button 2 runs slot 2, while button 1 or no choice (null) runs slot 1.
        /// With Ok only, any button runs slot 0 and no choice runs slot 1. A null slot is skipped.
        /// </summary>
        private void MessageBoxClosed(IAsyncResult Result)
        {
            int? Option = Guide.EndShowMessageBox(Result);
            dEventComplete[] EventComplete = Result.AsyncState as dEventComplete[];

            if (GuideMessageMultiOption > 0)
            {
                if (Option.HasValue && Option.Value == 0)
                {
                    if (EventComplete[0] != null)
                        EventComplete[0]();
                }
                else if (Option.HasValue && Option.Value == 2)
                {
                    if (EventComplete[2] != null)
                        EventComplete[2]();
                }
                else if (EventComplete[1] != null)
                    EventComplete[1]();
            }
            else
            {
                if (Option.HasValue)
                {
                    if (EventComplete[0] != null)
                        EventComplete[0]();
                }
                else
                {
                    if (EventComplete[1] != null)
                        EventComplete[1]();
                }
            }
        }
        #endregion
        #region SaveDevice
        /// <summary>
        /// Destroys the device right away but only sets a flag. BeginningOfUpdate shows the
        /// "Storage Device Required" prompt later, and only outside the title and splash screens.
        /// </summary>
        void SharedSaveDevice_DeviceDisconnected(object sender, EasyStorage.SaveDeviceEventArgs e)
        {
            DestroySaveDevice();
            StorageDeviceDisconnected = true;
            e.Response = EasyStorage.SaveDeviceEventResponse.Nothing;
        }

        /// <summary>
        /// Save-path selection. When a save file already exists, Yes overwrites, No picks another
        /// device and Abort fades back to the main menu.
        /// </summary>
        void SharedSaveDeviceNewSave_DeviceSelected(object sender, EventArgs e)
        {
            if (FileExists("AstroMan", "Save.xml"))
            {
                ShowGuideMessage("Save Already Exists", "A saved game already exists on the selected device.\n\n" +
                    "Do you wish to overwrite the existing game file?\n\n" +
                    "IMPORTANT! Choosing \"Abort\" will terminate the current game.",
                    MessageBoxIcon.Alert, OverwriteSave, ChooseAnotherDevice, AbortGame);
            }
            else if (CurrentLevelIndex == -9) WantToSave = true;//the level was unloaded to save
        }
        void OverwriteSave()
        {
            //when the user says yes, continue on as normal
            //and the save will overwrite
            if (CurrentLevelIndex == -9) WantToSave = true;
        }
        /// <summary>
        /// The current device is destroyed first so that its handlers and component do not stay
        /// alongside the new one.
        /// </summary>
        void ChooseAnotherDevice()
        {
            DestroySaveDevice();
            NewSaveGame(false);
        }
        /// <summary>
        /// Does not destroy the old device, because the disconnect handler already did.
        /// </summary>
        void SelectNewStorageDevice()
        {
            NewSaveGame(false);
        }
        void AbortGame()
        {
            FadeToBlack(1, ExitToMainMenu);
        }
        /// <summary>
        /// Unlike the other cancel handlers, which answer Nothing, cancelling here answers Force.
        /// </summary>
        void SharedSaveDeviceNewSave_DeviceSelectorCanceled(object sender, EasyStorage.SaveDeviceEventArgs e)
        {
            e.Response = EasyStorage.SaveDeviceEventResponse.Force;
        }

        /// <summary>
        /// New-game selection. When a save already exists, Yes starts the new game over it and No
        /// (or closing the box) returns to the menu.
        /// </summary>
        void SharedSaveDeviceNew_DeviceSelected(object sender, EventArgs e)
        {
            if (FileExists("AstroMan", "Save.xml"))
            {
                ShowGuideMessage("Save Already Exists", "A saved game already exists on the selected device.\n\n" +
                    "Do you wish to overwrite the existing game file?",
                    MessageBoxIcon.Alert, CreateNewGame, AbortNewGame);
            }
            else
                CreateNewGame();
        }
        /// <summary>
        /// After the first selection, the device's DeviceSelected handler switches to the save
        /// path, so choosing a device later in play asks about overwriting instead of restarting
        /// the intro. Both handlers are removed before one is added, which keeps it from being
        /// subscribed twice, because delegates built from the same method and target compare equal.
        /// </summary>
        void CreateNewGame()
        {
            NoSave = false;
            if (SaveDevice is EasyStorage.SaveDevice)
            {
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelected -=
                    new EventHandler(SharedSaveDeviceNew_DeviceSelected);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelected -=
                    new EventHandler(SharedSaveDeviceNewSave_DeviceSelected);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelected +=
                    new EventHandler(SharedSaveDeviceNewSave_DeviceSelected);
            }
            NewGameIntro();
        }
        /// <summary>
        /// Returns to the main menu with the submenu still open and discards the device.
        /// </summary>
        void AbortNewGame()
        {
            DestroySaveDevice();
            MainMenuActive = true;
            SubMenuActive = true;
        }
        void SharedSaveDeviceNew_DeviceSelectorCanceled(object sender, EasyStorage.SaveDeviceEventArgs e)
        {
            AbortNewGame();
            e.Response = EasyStorage.SaveDeviceEventResponse.Nothing;
        }
        /// <summary>
        /// With NoSave set, SaveGame skips writing and goes straight to the map.
        /// </summary>
        protected void NoNewSaveDevice()
        {
            NoSave = true;
            WantToSave = true;
        }
        protected void NoSaveDevice()
        {
            NoSave = true;
            NewGameIntro();
        }
        protected void NewGameIntro()
        {
            // The game starts from the title-screen ship's EnterOrbit action and not from here.
            TitleScreenShipCollection.GameObjectsList[0].CurrentAction = eTitleScreenShipAction.EnterOrbit;
        }
        /// <summary>
        /// Each step of the difficulty enum value adds 4 quarter hearts, which is one full heart.
        /// For example, a value of 2 adds 8 quarter hearts. Health starts full at the new total,
        /// and level 0 loads.
        /// </summary>
        protected void StartGame()
        {
            MainMenuOpacity = 1;
            PlayerStats = new PlayerStats();
            PlayerStats.GameDifficulty = SelectedGameDifficulty;
            PlayerStats.QuarterHearts += ((int)SelectedGameDifficulty) * 4;
            PlayerStats.QuarterHealth = PlayerStats.QuarterHearts;
            Core.Paused = false;
            LoadNewLevel(0);
        }
        /// <summary>
        /// Mirrors NewGame but leaves WantToContinueGame pending instead.
        /// </summary>
        protected void ContinueGame()
        {
            MainMenuActive = false;
            if (Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] == null)
            {
                Guide.ShowSignIn(1, false);
                WantToShowGuide = true;
                WantToContinueGame = true;
            }
            else ContinueSavedGame();
        }
        /// <summary>
        /// Creates the device the same way as NewSaveGame but wires the continue handlers, which
        /// need an existing save file.
        /// </summary>
        protected void ContinueSavedGame()
        {
            EasyStorage.PlayerSaveDevice PlayerSaveDevice;
            if (Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] != null)
            {
                ActiveGamer = Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One];
                // create a player specific save device
                PlayerSaveDevice = new EasyStorage.PlayerSaveDevice(ActivePlayerIndex ?? PlayerIndex.One);
                Components.Add(PlayerSaveDevice);
                PlayerSaveDevice.DeviceSelected += new EventHandler(SharedSaveDeviceContinue_DeviceSelected);
                PlayerSaveDevice.DeviceSelectorCanceled +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceContinue_DeviceSelectorCanceled);
                PlayerSaveDevice.DeviceDisconnected +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDevice_DeviceDisconnected);
                PlayerSaveDevice.PromptForDevice();
                SaveDevice = PlayerSaveDevice;
            }
            else
            {
                // create a shared save device
                EasyStorage.SharedSaveDevice SharedSaveDevice = new EasyStorage.SharedSaveDevice();

                // Attach the device to the game
                Components.Add(SharedSaveDevice);

                // handle the events for the device
                SharedSaveDevice.DeviceSelected += new EventHandler(SharedSaveDeviceContinue_DeviceSelected);
                SharedSaveDevice.DeviceSelectorCanceled +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceContinue_DeviceSelectorCanceled);
                SharedSaveDevice.DeviceDisconnected +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDevice_DeviceDisconnected);

                // Prompt the user to select a device
                SharedSaveDevice.PromptForDevice();
                SaveDevice = SharedSaveDevice;
            }
        }
        /// <summary>
        /// With no save on the chosen device, this shows an error and returns to the menu.
        /// </summary>
        void SharedSaveDeviceContinue_DeviceSelected(object sender, EventArgs e)
        {
            if (!FileExists("AstroMan", "Save.xml"))
            {
                MainMenuActive = true;
                ShowGuideMessage("Save Not Found", "The selected storage device does not " +
                    "contain a valid saved game.", MessageBoxIcon.Error);
                AbortNewGame();
                return;
            }
            // Once a save has been found, the continue handlers are swapped for the new-game
            // cancel handler and the save-path select handler, so any later device prompt during
            // play behaves like saving. Each handler is removed before it is added to prevent
            // double subscription.
            if (SaveDevice is EasyStorage.SaveDevice)
            {
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelectorCanceled -=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceContinue_DeviceSelectorCanceled);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelected -=
                    new EventHandler(SharedSaveDeviceContinue_DeviceSelected);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelectorCanceled -=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceNew_DeviceSelectorCanceled);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelectorCanceled +=
                    new EventHandler<EasyStorage.SaveDeviceEventArgs>(SharedSaveDeviceNew_DeviceSelectorCanceled);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelected -=
                    new EventHandler(SharedSaveDeviceNewSave_DeviceSelected);
                (SaveDevice as EasyStorage.SaveDevice).DeviceSelected +=
                    new EventHandler(SharedSaveDeviceNewSave_DeviceSelected);
            }
            FadeToBlack(1, PreLoadGame);
        }
        void SharedSaveDeviceContinue_DeviceSelectorCanceled(object sender, EasyStorage.SaveDeviceEventArgs e)
        {
            AbortNewGame();
            e.Response = EasyStorage.SaveDeviceEventResponse.Nothing;
        }
        /// <summary>
        /// The load waits for the next BeginningOfUpdate, after the current level has been
        /// unloaded.
        /// </summary>
        protected void PreLoadGame()
        {
            UnloadLevel();
            WantToLoad = true;
        }
        /// <summary>
        /// On failure, LoadGameFailure runs only if the Ok button is pressed. On success,
        /// ExitedToMap makes LoadMap open the map directly instead of saving first.
        /// </summary>
        protected void LoadGame()
        {
            if (!Load("AstroMan", "Save.xml", LoadGameData))
            {
                ShowGuideMessage("Game Not Loaded", "An error occured while loading the saved game.",
                    MessageBoxIcon.Error, LoadGameFailure);
            }
            else
            {
                ExitedToMap = true;
                LoadMap();
            }
        }
        protected void LoadGameData(Stream DataStream)
        {
            // Replaces PlayerStats entirely with the deserialized object.
            PlayerStats = (PlayerStats)SaveSerializer.Deserialize(DataStream);
        }
        /// <summary>
        /// With NoSave, SaveGame runs at once because nothing is written. Otherwise the level is
        /// unloaded, and then either the device prompt (save path) runs when there is no device
        /// yet, or the write is deferred through WantToSave.
        /// </summary>
        protected void PreSaveGame()
        {
            if (NoSave)
            {
                SaveGame();
                return;
            }
            UnloadLevel();
            if (SaveDevice == null)
                NewSaveGame(false);
            else WantToSave = true;
        }
        protected void SaveGame()
        {
            // When the device is disabled or has no valid storage, the || short-circuits and Save
            // is never tried. Every failure only shows a message, and the map loads in all cases.
            // ExitedToMap is set first so that LoadMap does not route back into PreSaveGame.
            if (!NoSave)
            {
                EasyStorage.SharedSaveDevice SharedSaveDevice = SaveDevice as EasyStorage.SharedSaveDevice;
                EasyStorage.PlayerSaveDevice PlayerSaveDevice = SaveDevice as EasyStorage.PlayerSaveDevice;

                if ((SharedSaveDevice != null && (!SharedSaveDevice.Enabled || !SharedSaveDevice.HasValidStorageDevice)) ||
                    (PlayerSaveDevice != null && (!PlayerSaveDevice.Enabled || !PlayerSaveDevice.HasValidStorageDevice)) ||
                    // Save the player's progress
                    !Save("AstroMan", "Save.xml", SaveGameData))
                {
                    ShowGuideMessage("Game Not Saved", "An error occured while saving the game.",
                        MessageBoxIcon.Error);
                }
            }

            // load the map after trying to save
            ExitedToMap = true;
            LoadMap();
        }
        protected void SaveGameData(Stream DataStream)
        {
            SaveSerializer.Serialize(DataStream, PlayerStats);
        }
        protected void LoadGameFailure()
        {
            MainMenuActive = true;
            FadeFromBlack(1, null);
        }
        #endregion
        protected void BuyGame()
        {
            try
            {
                // Exceptions from opening the marketplace are ignored.
                Guide.ShowMarketplace(ActivePlayerIndex ?? PlayerIndex.One);
            }
            catch { }
        }

        public void ExitToMainMenu()
        {
            // Clears any pause left over from map or in-game menus before the title screen loads.
            Core.Paused = false;
            ShowTitleScreen();
        }
        /// <summary>
        /// With ExitedToMap normally false here, LoadMap saves first, so clearing a level autosaves
        /// before the map appears.
        /// </summary>
        public void LevelDone()
        {
            PlayerStats.LevelCleared[CurrentLevelIndex] = true;
            PlayerStats.Rocket = true;
            FadeToBlack(1, LoadMap);
        }
        /// <summary>
        /// Without the rocket the player goes to the main menu. Otherwise PlayerStats reverts to
        /// the copy held in OldPlayerStats, which discards progress made since then, and the map
        /// loads without saving.
        /// </summary>
        public void ExitToMap()
        {
            if (!PlayerStats.Rocket)
            {
                ExitToMainMenu();
                return;
            }
            ExitedToMap = true;
            Core.Paused = true;
            //revert to last map PlayerStats
            PlayerStats = OldPlayerStats.Copy();
            LoadMap();
        }

        /// <summary>
        /// Same bookkeeping as LevelDone but with no fade, and it likewise saves before the map.
        /// </summary>
        public void SkipLevel()
        {
            PlayerStats.LevelCleared[CurrentLevelIndex] = true;
            PlayerStats.Rocket = true;
            LoadMap();
        }

        #region LoadLevel
        /// <summary>
        /// ExitedToMap is a one-shot flag. For example, LevelDone calls LoadMap with the flag
        /// false, so PreSaveGame unloads and sets WantToSave. The next update's SaveGame sets the
        /// flag and calls LoadMap again, which clears it and loads the map (-2).
        /// </summary>
        public void LoadMap()
        {
            if (!ExitedToMap)
            {
                PreSaveGame();
                return;
            }
            ExitedToMap = false;
            LoadNewLevel(-2);
        }
        public void ReloadLevel()
        {
            // Refills health to the full heart count (Hearts × 4 quarters) and energy to 30. This
            // only sets LevelToLoadIndex for the reload to happen.
            PlayerStats.QuarterHealth = PlayerStats.Hearts * 4;
            PlayerStats.Energy = 30;
            LevelToLoadIndex = CurrentLevelIndex;
        }

        /// <summary>
        /// Static entry points forward to the single Instance. Music keeps playing through the
        /// fade, and the level reloads when the fade completes.
        /// </summary>
        public static void PlayerDied()
        {
            Instance.KeepMusicThroughFade = true;
            Instance.Respawn = true;
            Instance.FadeToBlack(1, Instance.ReloadLevel);
        }
        public static void MapRespawn()
        {
            Instance.KeepMusicThroughFade = true;
            Instance.FadeToBlack(1, Instance.SpawnMapRocket);
        }
        public static void MapDone()
        {
            // ActiveMapPlanetIndex must still be valid here. BeginningOfUpdate resets it to -1 at
            // the end of each update, so this has to be called later in the same update that set
            // it.
            MapLevelToLoad = Main.MapPlanetCollection.GameObjectsList[ActiveMapPlanetIndex].PlanetNumber;
            Instance.FadeToBlack(1, Instance.LoadNextLevel);
        }
        public void LoadNextLevel()
        {
            LoadNewLevel(MapLevelToLoad);
        }
        public void WarpFromMap()
        {
            // On Easy, the end boss is skipped and the ending plays directly.
            if (PlayerStats.GameDifficulty == eGameDifficulty.Easy)
            {
                FadeToBlack(1, ShowGameEnding);
                return;
            }
            //start the final battle
            FadeToBlack(1, EndBossFight);
        }
        public void EndBossFight()
        {
            LoadNewLevel(-4);
        }
        public void StartEndBossFight()
        {
            (Core.GameObjects.GameObjectCollections[typeof(EndBoss)] as cGameObjectCollection<EndBoss>)
                .GameObjectsList[0].CurrentAction = eEndBossAction.Move;
        }
        public void EndBossDead()
        {
            FadeToBlack(1, ShowGameEnding);
        }
        public void EndBossKilledYou()
        {
            // Setting ExitedToMap first makes LoadMap go to the map without saving.
            ExitedToMap = true;
            FadeToBlack(1, LoadMap);
        }
        public void ShowGameEnding()
        {
            LoadNewLevel(-5);
        }
        public void SpawnMapRocket()
        {
            // The rocket starts at the centre of the primary layer unless a planet is found below.
            Vector2 MapCenter = new Vector2(PrimaryLayer.Size.X / 2, PrimaryLayer.Size.Y / 2);
            MapRocket NewMapRocket = new MapRocket()
            {
                MapCenter = MapCenter,
                Location = MapCenter
            };
            // UpgradeState goes up by one for each threshold passed, from 0 to 4. For example,
            // Guns 2 and Thrusters 1 give 3.
            if (PlayerStats.Guns > 0)
                NewMapRocket.UpgradeState++;
            if (PlayerStats.Thrusters > 0)
                NewMapRocket.UpgradeState++;
            if (PlayerStats.Guns > 1)
                NewMapRocket.UpgradeState++;
            if (PlayerStats.Thrusters > 1)
                NewMapRocket.UpgradeState++;
            MapPlanet? CurrentLevelPlanet = null;
            // A planet is only looked up when the current level is the map (-2). If several
            // planets have the same number, the last one wins.
            if (CurrentLevelIndex == -2)
                for (int i = 0; i < MapPlanetCollection.GameObjectsList.Length; i++)
                {
                    if (MapPlanetCollection.GameObjectsList[i].PlanetNumber == PlayerStats.CurrentLevelIndex)
                        CurrentLevelPlanet = MapPlanetCollection.GameObjectsList[i];
                }
            if (CurrentLevelPlanet.HasValue)
            {
                // The rocket is placed on the planet's orbit, 15 × (150 / radius) degrees behind
                // it. A radius of 150 gives 15° and a radius of 300 gives 7.5°, so the distance
                // along the orbit is the same for every planet.
                float Angle = MathHelper.ToRadians(CurrentLevelPlanet.Value.OrbitDegrees -
                    15f * (150f / CurrentLevelPlanet.Value.OrbitRadius));
                NewMapRocket.Location = MapCenter + new Vector2((float)Math.Cos(Angle),
                    (float)Math.Sin(Angle)) * CurrentLevelPlanet.Value.OrbitRadius;
            }
            else NewMapRocket.Location = MapCenter;
            Core.GameObjects.AddGameObject(ref NewMapRocket, PrimaryLayer);
            FadeFromBlack(1, null);
        }
        #endregion
        public static void ShowPlayerAdvice(int PlayerAdviceIndex)
        {
            // Each advice index is shown at most once per PlayerStats, and because the flag lives
            // there it is saved and loaded with the game.
            if (PlayerStats.AdviceGiven[PlayerAdviceIndex])
                return;
            PlayerStats.AdviceGiven[PlayerAdviceIndex] = true;
            Instance.PlayerAdviceIndex = PlayerAdviceIndex;
            Instance.PlayerAdviceTime = 7f;
        }

        protected void BeginningOfUpdate()
        {
            // WantToShowGuide is cleared only after the guide is visible. This makes the pending
            // new or continue actions wait until the sign-in guide has opened and then closed.
            if (WantToShowGuide && Guide.IsVisible)
                WantToShowGuide = false;
            if (WantToCreateNewGame && !Guide.IsVisible && !WantToShowGuide)
            {
                WantToCreateNewGame = false;
                if (Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] != null)
                    NewSaveGame(true);//starts a new game
                else
                {
                    MainMenuActive = true;
                    SubMenuActive = true;
                }
            }
            if (WantToContinueGame && !Guide.IsVisible && !WantToShowGuide)
            {
                WantToContinueGame = false;
                if (Gamer.SignedInGamers[ActivePlayerIndex ?? PlayerIndex.One] != null)
                    ContinueSavedGame();//displays files, then returns to map if chosen
                else MainMenuActive = true;
            }
            // While the game is inactive, SelectWasHeld is set and everything below is skipped,
            // including pending loads and saves.
            if (!IsActive)
            {
                SelectWasHeld = true;
                return;
            }

            // The splash screen (-10) builds up Core.TimeElapsed and moves on to level -3 once it
            // reaches 0.5, fading in over 0.5.
            if (CurrentLevelIndex == -10)
            {
                SplashScreenTime += Core.TimeElapsed;
                if (SplashScreenTime >= 0.5f)
                {
                    SplashScreenTime = 0;
                    LoadNewLevel(-3);//will start fading in
                    FadeFromBlack(0.5f, null);
                }
            }
            // Outside the title and splash screens, a change in the gamer signed in at the active
            // index sends the player back to the main menu. When FadeToBlackMode is 1, no new fade
            // starts and the pending fade's completion is redirected to the main menu.
            if (!(CurrentLevelIndex == -1 || CurrentLevelIndex == -10 ||
                CurrentLevelIndex == -3) && ActivePlayerIndex.HasValue &&
                Gamer.SignedInGamers[ActivePlayerIndex.Value] != ActiveGamer)
            {
                if (FadeToBlackMode != 1)
                    FadeToBlack(1, ExitToMainMenu);//user signed out
                else FadeToBlackOnComplete = ExitToMainMenu;
            }
            else if (!(CurrentLevelIndex == -1 || CurrentLevelIndex == -10 ||
                CurrentLevelIndex == -3) && StorageDeviceDisconnected)
            {
                StorageDeviceDisconnected = false;
                // Ok picks a new device through the save path. Closing the box without a choice
                // fades back to the main menu.
                ShowGuideMessageOkAbort("Storage Device Required!", "The active storage device " +
                    "has been removed.\n\nPlease choose another storage device, or abort the current game.",
                    MessageBoxIcon.Alert, SelectNewStorageDevice, AbortGame);
            }
            // A load runs before a save when both are pending in one update.
            if (WantToLoad)
            {
                LoadGame();
                WantToLoad = false;
            }
            if (WantToSave)
            {
                SaveGame();
                WantToSave = false;
            }
            // Reset every update, so MapDone only sees a planet index set during the current
            // update.
            ActiveMapPlanetIndex = -1;
        }
    }
}
