/*
 * Drives AstroMan through the static state of Main and the frame stepping of GameFixture to check
 * player rules: copying PlayerStats, damage and respawn at a checkpoint, the choice of powerup
 * drops, and the star map rocket's upgrade from ship parts. Each game test first replaces
 * Main.PlayerStats and loads a level, so results do not depend on earlier tests in the shared
 * collection. Positions are written straight onto the stored player object to skip walking, and
 * RunUntil results are asserted so a timeout fails the test.
 */
using AstroMan;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class GameRuleTests
    {
        [Fact]
        public void SavedPlayerStatsComeBackWhole()
        {
            // Fields across the stats object are set, including array entries and a list item, so
            // the asserts on Copy catch any field left out; LevelCleared[3] is left unset to check
            // that untouched entries stay false.
            PlayerStats Stats = new PlayerStats();
            Stats.GameDifficulty = eGameDifficulty.Easy;
            Stats.Rocket = true;
            Stats.Guns = 2;
            Stats.WarpDriveB = true;
            Stats.QuarterHearts = 21;
            Stats.LevelCleared[4] = true;
            Stats.LevelItemCount[1].Items = 3;
            Stats.SpentItemList.Add(new SpentItem(eSpentItemType.CheckPoint, 4, 10, 20));
            Stats.TotalTimeSpent = 12.5;

            PlayerStats Copy = Stats.Copy();
            Assert.Equal(eGameDifficulty.Easy, Copy.GameDifficulty);
            Assert.True(Copy.Rocket && Copy.WarpDriveB && Copy.LevelCleared[4] && !Copy.LevelCleared[3]);
            Assert.Equal(2, Copy.Guns);
            Assert.Equal(21, Copy.QuarterHearts);
            Assert.Equal(3, Copy.LevelItemCount[1].Items);
            Assert.Equal(eSpentItemType.CheckPoint, Copy.SpentItemList[0].Type);
            Assert.Equal(12.5, Copy.TotalTimeSpent);
        }

        [Fact]
        public void HitsCostHealthAndDeathRespawnsThePlayerAtTheLastCheckpoint()
        {
            Main.PlayerStats = new PlayerStats();
            // Level 0 runs for half a second before the player and checkpoints are read.
            Main.Instance.LoadNewLevel(0);
            GameFixture.Run(0.5f);
            cGameObjectCollection<CheckPoint> CheckPoints = Main.CheckPointCollection;
            // LastObjectOnLayer[0].Value picks a checkpoint on layer 0. Moving the player onto it
            // must make it the last checkpoint within two seconds.
            int Index = CheckPoints.LastObjectOnLayer[0].Value;
            Vector2 CheckPoint = CheckPoints.GameObjectsList[Index].Location;
            Main.PlayerCollection.GameObjectsList[0].Location = CheckPoint;
            Assert.True(GameFixture.RunUntil(() => Main.PlayerStats.LastCheckPointIndex == Index, 2));

            int Health = Main.PlayerStats.QuarterHealth;
            // A hit from 30 units to the right must cost 4 quarter hearts, one whole heart, once
            // 0.2 s have run.
            Main.PlayerCollection.GameObjectsList[0].Hit(CheckPoint + new Vector2(30, 0), new BoundingBox2D(-10, -10, 10, 10));
            GameFixture.Run(0.2f);
            Assert.Equal(Health - 4, Main.PlayerStats.QuarterHealth);

            // Health is set to exactly one hit's worth, and 3 s run before the second hit. That
            // hit must then record a death within a second.
            Main.PlayerStats.QuarterHealth = 4;
            GameFixture.Run(3);
            Main.PlayerCollection.GameObjectsList[0].Hit(CheckPoint + new Vector2(30, 0), new BoundingBox2D(-10, -10, 10, 10));
            Assert.True(GameFixture.RunUntil(() => Main.PlayerStats.Deaths == 1, 1));
            // After the death the player must return as one object with health above zero, still
            // on level 0 and at the checkpoint's X to one decimal place.
            Assert.True(GameFixture.RunUntil(() => Main.PlayerCollection.NumberOfObjects == 1 && Main.PlayerStats.QuarterHealth > 0, 10));
            Assert.Equal(0, Main.CurrentLevelIndex);
            Assert.Equal(CheckPoint.X, Main.PlayerCollection.GameObjectsList[0].Location.X, 1);
        }

        [Fact]
        public void DropsGiveEnergyWhenEnergyRunsLowAndHealthWhenHealthRunsLow()
        {
            Main.PlayerStats = new PlayerStats();
            Main.PlayerStats.GameDifficulty = eGameDifficulty.Easy;
            Main.Instance.LoadNewLevel(0);
            GameFixture.Run(0.5f);
            // The drop point is 400 right of the player and 200 off its Y, away from the player.
            Vector2 Away = Main.PlayerCollection.GameObjectsList[0].Location + new Vector2(400, -200);

            // With energy at 0 the drop must be an energy type; with energy 30 and a single
            // quarter heart it must be a health type.
            Main.PlayerStats.Energy = 0;
            Main.DropPowerup(Away, false);
            // The newest powerup on layer 0, read through LastObjectOnLayer, is taken as the one
            // just dropped.
            ePowerUp Dropped = Main.PowerUpCollection.GameObjectsList[Main.PowerUpCollection.LastObjectOnLayer[0].Value].PowerUpType;
            Assert.True(Dropped == ePowerUp.Energy || Dropped == ePowerUp.SmallEnergy);

            Main.PlayerStats.Energy = 30;
            Main.PlayerStats.QuarterHealth = 1;
            Main.DropPowerup(Away, false);
            Dropped = Main.PowerUpCollection.GameObjectsList[Main.PowerUpCollection.LastObjectOnLayer[0].Value].PowerUpType;
            Assert.True(Dropped == ePowerUp.Health || Dropped == ePowerUp.SmallHealth);
        }

        [Fact]
        public void ShipPartsUpgradeTheMapRocketAndItsGuns()
        {
            // Each row holds Guns, Thrusters and the expected UpgradeState; for example {2, 1, 3}
            // is two guns and one thruster giving state 3. Level -2 is where the map rocket is
            // read once it accepts input.
            int[,] Upgrades = { { 0, 0, 0 }, { 1, 0, 1 }, { 1, 1, 2 }, { 2, 1, 3 }, { 2, 2, 4 } };
            for (int i = 0; i < Upgrades.GetLength(0); i++)
            {
                Main.PlayerStats = new PlayerStats();
                Main.PlayerStats.Rocket = true;
                Main.PlayerStats.Guns = Upgrades[i, 0];
                Main.PlayerStats.Thrusters = Upgrades[i, 1];
                Main.Instance.LoadNewLevel(-2);
                Assert.True(GameFixture.RunUntil(() => Main.MapRocketCollection.GameObjectsList[0].AllowInput, 5));
                Assert.Equal(Upgrades[i, 2], Main.MapRocketCollection.GameObjectsList[0].UpgradeState);

                // Holding X for 0.3 s must fire bullets only when the rocket has guns, so the
                // first row, with no guns, leaves the bullet collection empty.
                GameFixture.Press(Keys.X, 0.3f);
                Assert.Equal(Upgrades[i, 0] > 0, Main.MapRocketBulletCollection.NumberOfObjects > 0);
            }
        }
    }
}
