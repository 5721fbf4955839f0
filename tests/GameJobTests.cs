/*
 * Drives the shared fixture's in-process game through its menus with simulated keys, covering new
 * game, continue, abort, trial limits and the ending. Save files are written where the game reads
 * them, and console output is captured to check printed prompts. Main.CurrentLevelIndex tells
 * which screen is up: these tests expect 0 for the first level, -1 for the title, -2 for the map,
 * and -4 and -5 after the warp and the boss.
 */
using System;
using System.IO;
using System.Reflection;
using AstroMan;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class GameJobTests : IDisposable
    {
        static readonly string SaveFile = Path.Combine(GameFixture.SaveRoot, "AstroMan", "Save.xml");

        /// <summary>
        /// xUnit disposes the class after each test, so a test that turns trial mode off does not
        /// leave it off for the next test.
        /// </summary>
        public void Dispose()
        {
            Guide.IsTrialMode = true;
        }

        static int SelectedMenuItem
        {
            // Main keeps the selected item in a non-public field, which is read here by
            // reflection.
            get { return (int)typeof(Main).GetField("SelectedMainMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Main.Instance); }
        }
        // Opens the title screen and waits until its menu takes keys
        static void ShowTitle()
        {
            Main.Instance.ExitToMainMenu();
            Assert.True(GameFixture.RunUntil(() => Main.Instance.MainMenuActive && Main.Instance.FadeToBlackMode == 0, 3));
        }
        static void SelectMenuItem(int Item)
        {
            // Presses Down at most six times; the selection must then match before Z chooses it.
            for (int i = 0; i < 6 && SelectedMenuItem != Item; i++)
                GameFixture.Press(Keys.Down);
            Assert.Equal(Item, SelectedMenuItem);
            GameFixture.Press(Keys.Z);
        }
        static void WriteSave(PlayerStats Stats)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            using (FileStream Stream = File.Create(SaveFile))
                Main.SaveSerializer.Serialize(Stream, Stats);
        }

        [Fact]
        public void NewGameGoesThroughTheDifficultyMenuTheOverwritePromptAndTheIntroToTheFirstLevel()
        {
            // An existing save makes New Game stop at the overwrite prompt.
            WriteSave(new PlayerStats());
            ShowTitle();
            GameFixture.Press(Keys.Z);
            GameFixture.Press(Keys.Down);
            // Output is captured before the last Z, which the test expects to print the prompt
            // text.
            StringWriter Console = new StringWriter();
            System.Console.SetOut(Console);
            GameFixture.Press(Keys.Z);

            // Fifteen seconds of game time cover the prompt and the intro.
            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == 0, 15));
            Assert.Contains("Save Already Exists", Console.ToString());
            Assert.Equal(eGameDifficulty.Hard, Main.PlayerStats.GameDifficulty);
            Assert.Equal(1, Main.PlayerCollection.NumberOfObjects);
        }

        [Fact]
        public void ContinueRestoresTheSavedGameOnTheMapOrSaysThereIsNone()
        {
            // Trial mode is off and no save file exists, so Continue only prints that none was
            // found, and the title stays.
            Guide.IsTrialMode = false;
            if (File.Exists(SaveFile))
                File.Delete(SaveFile);
            ShowTitle();
            StringWriter Console = new StringWriter();
            System.Console.SetOut(Console);
            SelectMenuItem(1);
            GameFixture.Run(1);
            Assert.Contains("Save Not Found", Console.ToString());
            Assert.Equal(-1, Main.CurrentLevelIndex);

            // A save with distinctive values, so the test can check that Continue restores them on
            // the map.
            PlayerStats Saved = new PlayerStats();
            Saved.Rocket = true;
            Saved.Score = 1234;
            Saved.Thrusters = 1;
            Saved.LevelCleared[2] = true;
            Saved.CurrentLevelIndex = 2;
            WriteSave(Saved);
            ShowTitle();
            SelectMenuItem(1);

            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -2, 5));
            Assert.Equal(1234, Main.PlayerStats.Score);
            Assert.Equal(1, Main.PlayerStats.Thrusters);
            Assert.True(Main.PlayerStats.LevelCleared[2]);
        }

        [Fact]
        public void AbortFromThePauseMenuGoesBackToTheMapWithThatAttemptsPickupsUndone()
        {
            Main.PlayerStats = new PlayerStats();
            Main.PlayerStats.Rocket = true;
            Main.Instance.LoadNewLevel(2);
            GameFixture.Run(2);
            // Gains made during the attempt, which Abort undoes: both values go back to 0 from the
            // fresh stats.
            Main.PlayerStats.Score += 500;
            Main.PlayerStats.SpringPowerups = 3;

            GameFixture.Press(Keys.Escape);
            // Escape opens the pause menu and pauses the game; item 5 aborts.
            Assert.True(Main.Instance.ShowMainMenu && Core.Paused);
            SelectMenuItem(5);

            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -2, 5));
            Assert.Equal(0, Main.PlayerStats.Score);
            Assert.Equal(0, Main.PlayerStats.SpringPowerups);
        }

        [Fact]
        public void InTrialOnlyTheFirstThreePlanetsLetTheRocketLandAndBuyNowLeavesTheTrial()
        {
            Main.PlayerStats = new PlayerStats();
            Main.PlayerStats.Rocket = true;
            Main.Instance.LoadNewLevel(-2);
            Assert.True(GameFixture.RunUntil(() => Main.MapRocketCollection.GameObjectsList[0].AllowInput, 5));
            // The fourth planet's orbit brought onto the rocket, in the middle of the map
            Main.MapPlanetCollection.GameObjectsList[3].OrbitRadius = 0;
            GameFixture.Run(0.3f);
            // Index 3 is the fourth planet. In trial mode Enter does not land there, so the map
            // stays.
            Assert.Equal(3, Main.ActiveMapPlanetIndex);
            GameFixture.Press(Keys.Enter);
            GameFixture.Run(1.5f);
            Assert.Equal(-2, Main.CurrentLevelIndex);

            GameFixture.Press(Keys.Escape);
            SelectMenuItem(3);
            Assert.True(Guide.IsTrialMode);

            // Planet 3 is sent back out to radius 2000 and planet 2 is brought onto the rocket, so
            // Enter now targets the third planet. Success is the level index becoming that
            // planet's PlanetNumber.
            SelectMenuItem(2);
            Main.MapPlanetCollection.GameObjectsList[3].OrbitRadius = 2000;
            Main.MapPlanetCollection.GameObjectsList[2].OrbitRadius = 0;
            GameFixture.Run(0.3f);
            GameFixture.Press(Keys.Enter);
            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == Main.MapPlanetCollection.GameObjectsList[2].PlanetNumber, 3));
        }

        [Fact]
        public void PaidWarpLeadsToTheEndBossThenTheEndingThenTheTitle()
        {
            Guide.IsTrialMode = false;
            Main.PlayerStats = new PlayerStats();
            Main.PlayerStats.Rocket = true;
            Main.PlayerStats.WarpDriveB = true;
            Main.Instance.LoadNewLevel(-2);
            Assert.True(GameFixture.RunUntil(() => Main.MapRocketCollection.GameObjectsList[0].AllowInput, 5));
            // With WarpDriveB, Y warps from the map to the end boss level.
            GameFixture.Press(Keys.Y);
            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -4, 3));

            Main.Instance.EndBossDead();
            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -5, 3));
            // Twenty-one seconds of game time let the ending run before Enter returns to the
            // title.
            GameFixture.Run(21);
            GameFixture.Press(Keys.Enter);
            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -1, 3));
        }
    }
}
