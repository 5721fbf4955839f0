/*
 * Plays AstroMan levels end to end. Every level must load on every difficulty, and the first level
 * and a later one are finished as a player would, ending on level index -2 with a save written
 * under GameFixture.SaveRoot. Objects<T> reaches any registered collection by type through the
 * engine registry. ChooseSaveDevice sets up storage before the tests that expect a save. Tests
 * move the player onto goal objects and wait with RunUntil, so each step has a bounded time.
 */
using System.IO;
using AstroMan;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class LevelTests
    {
        /// <summary>
        /// Casts the registry entry for T back to its typed collection.
        /// </summary>
        static cGameObjectCollection<T> Objects<T>() where T : struct, IGameObject<T>
        {
            return (cGameObjectCollection<T>)Core.GameObjects.GameObjectCollections[typeof(T)];
        }

        // A save device chosen as a new game chooses it
        static void ChooseSaveDevice()
        {
            // The device is added to the game's components so it runs with the game, then
            // prompted. The save folder is deleted afterwards, so the file checks pass only if
            // finishing a level writes a new save.
            EasyStorage.PlayerSaveDevice Device = new EasyStorage.PlayerSaveDevice(PlayerIndex.One);
            Main.Instance.Components.Add(Device);
            Device.PromptForDevice();
            Main.SaveDevice = Device;
            if (Directory.Exists(GameFixture.SaveRoot))
                Directory.Delete(GameFixture.SaveRoot, true);
        }

        [Fact]
        public void EveryLevelLoadsOnEveryDifficultyWithAPlayerStartAndAnExit()
        {
            // For each level, each of the three difficulties gets fresh stats. After 0.1 s the
            // level must be current, with exactly one player and one crashed rocket collider.
            for (int Level = 0; Level < Main.LevelNames.Length; Level++)
                foreach (eGameDifficulty Difficulty in new[] { eGameDifficulty.Hard, eGameDifficulty.Normal, eGameDifficulty.Easy })
                {
                    Main.PlayerStats = new PlayerStats();
                    Main.PlayerStats.GameDifficulty = Difficulty;
                    Main.Instance.LoadNewLevel(Level);
                    GameFixture.Run(0.1f);
                    Assert.Equal(Level, Main.CurrentLevelIndex);
                    Assert.Equal(1, Main.PlayerCollection.NumberOfObjects);
                    Assert.Equal(1, Objects<CrashedRocketCollider>().NumberOfObjects);
                }
        }

        [Fact]
        public void FirstLevelIsFinishedByReachingTheCrashedRocket()
        {
            ChooseSaveDevice();
            Main.PlayerStats = new PlayerStats();
            Main.Instance.LoadNewLevel(0);
            GameFixture.Run(0.5f);
            // Placing the player on the collider must, within 5 s, switch to level -2, grant the
            // rocket, mark level 0 cleared and write AstroMan/Save.xml.
            Main.PlayerCollection.GameObjectsList[0].Location = Objects<CrashedRocketCollider>().GameObjectsList[0].Location;

            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -2, 5));
            Assert.True(Main.PlayerStats.Rocket && Main.PlayerStats.LevelCleared[0]);
            Assert.True(File.Exists(Path.Combine(GameFixture.SaveRoot, "AstroMan", "Save.xml")));
        }

        [Fact]
        public void LevelFinishedWithNoSaveDeviceAsksForOneThenSavesAndOverwrites()
        {
            // Each attempt starts with no save device, so finishing the level must obtain one
            // before saving. Saved begins at DateTime.MinValue, so any write time on the first
            // attempt counts as newer.
            if (Directory.Exists(GameFixture.SaveRoot))
                Directory.Delete(GameFixture.SaveRoot, true);
            string SaveFile = Path.Combine(GameFixture.SaveRoot, "AstroMan", "Save.xml");
            System.DateTime Saved = System.DateTime.MinValue;
            for (int Attempt = 0; Attempt < 2; Attempt++)
            {
                Main.PlayerStats = new PlayerStats();
                Main.SaveDevice = null;
                Main.Instance.LoadNewLevel(0);
                GameFixture.Run(0.5f);
                Main.PlayerCollection.GameObjectsList[0].Location = Objects<CrashedRocketCollider>().GameObjectsList[0].Location;

                // the second time the new device holds a save, and the prompt's Yes overwrites it
                Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -2, 5));
                // The write time must pass the previous attempt's, so the second attempt has to
                // replace the file written by the first.
                Assert.True(File.Exists(SaveFile) && File.GetLastWriteTimeUtc(SaveFile) > Saved);
                Saved = File.GetLastWriteTimeUtc(SaveFile);
            }
        }

        [Fact]
        public void LaterLevelIsFinishedByTheBeaconTheRocketAndItsLift()
        {
            ChooseSaveDevice();
            Main.PlayerStats = new PlayerStats();
            Main.PlayerStats.Rocket = true;
            // Level 1 with the rocket owned gets up to 10 s before its player object exists.
            Main.Instance.LoadNewLevel(1);
            Assert.True(GameFixture.RunUntil(() => Main.PlayerCollection.NumberOfObjects == 1, 10));

            // The rocket that brought the player takes off once the player walks away from it
            GameFixture.Press(Keys.Right, 2);
            // Walking right for 2 s must make the level rocket leave. Standing on the beacon must
            // then set ShipLiftID, used as an index into the moon lift collection.
            Assert.True(GameFixture.RunUntil(() => Objects<LevelRocket>().NumberOfObjects == 0, 10));
            Main.PlayerCollection.GameObjectsList[0].Location = Objects<LevelBeacon>().GameObjectsList[0].Location;
            Assert.True(GameFixture.RunUntil(() => Main.PlayerCollection.GameObjectsList[0].ShipLiftID != -1, 10));
            Vector2 Lift = Main.MoonLiftCollection.GameObjectsList[Main.PlayerCollection.GameObjectsList[0].ShipLiftID].Location;
            // The player is placed 20 units left of the lift and 2 above it, run for 0.3 s, then
            // walks right. Within 15 s the level must end on -2 with level 1 cleared and a save
            // written.
            Main.PlayerCollection.GameObjectsList[0].Location = Lift + new Vector2(-20, -2);
            GameFixture.Run(0.3f);
            GameFixture.Press(Keys.Right, 0.3f);

            Assert.True(GameFixture.RunUntil(() => Main.CurrentLevelIndex == -2, 15));
            Assert.True(Main.PlayerStats.LevelCleared[1]);
            Assert.True(File.Exists(Path.Combine(GameFixture.SaveRoot, "AstroMan", "Save.xml")));
        }
    }
}
