/*
 * Checks the non-play screens of AstroMan and one particle by running the game through
 * GameFixture: booting through the splash, the screens at levels -2, -4 and -5, and the life of a
 * player bullet particle. Negative level indexes select these screens, and the tests read
 * Main.CurrentLevelIndex to see which one is active.
 */
using AstroMan;
using Microsoft.Xna.Framework;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class ScreenTests
    {
        [Fact]
        public void GameBootsThroughTheSplashToTheTitleMenu()
        {
            // Index -10 with no level loaded is the starting state here; six seconds must bring
            // the game through the splash to the title menu at -1.
            Main.Instance.UnloadLevel();
            Main.CurrentLevelIndex = -10;
            GameFixture.Run(6);
            Assert.Equal(-1, Main.CurrentLevelIndex);
            Assert.True(Main.Instance.ShowMainMenu);
        }

        [Theory]
        [InlineData(-2)]
        [InlineData(-4)]
        [InlineData(-5)]
        public void StarMapEndBossAndEndingOpenAndRun(int LevelIndex)
        {
            Main.Instance.LoadNewLevel(LevelIndex);
            GameFixture.Run(5);
            Assert.Equal(LevelIndex, Main.CurrentLevelIndex);
            Assert.NotNull(Main.CurrentLevel);
        }

        [Fact]
        public void PlayerBulletParticleMovesAndIsRemovedAtTheEndOfItsLife()
        {
            Main.Instance.LoadNewLevel(-1);
            // The particle is added straight to layer 0 of level -1. After 0.25 s it must be more
            // than 10 units right of its start with Y unchanged. After 0.75 s in total, past its
            // 0.5 s life, it must be gone.
            cGameObjectCollection<PlayerBulletParticle> Particles =
                (cGameObjectCollection<PlayerBulletParticle>)Core.GameObjects.GameObjectCollections[typeof(PlayerBulletParticle)];
            PlayerBulletParticle Particle = new PlayerBulletParticle();
            Particle.ParticleAnimationIndex = 10;
            Particle.InitialParticleLifeTime = 0.5f;
            Particle.Direction = new Vector2(1, 0);
            Particle.Location = new Vector2(100, 100);
            int Index = Core.GameObjects.AddGameObject(ref Particle, Main.CurrentLevel.Layers[0]);

            GameFixture.Run(0.25f);
            Assert.Equal(1, Particles.NumberOfObjects);
            Assert.True(Particles.GameObjectsList[Index].Location.X > 110);
            Assert.Equal(100, Particles.GameObjectsList[Index].Location.Y);

            GameFixture.Run(0.5f);
            Assert.Equal(0, Particles.NumberOfObjects);
        }
    }
}
