using Microsoft.Xna.Framework;
using Quail2D;
using Xunit;

namespace Tests
{
    // Every test that touches Core, Display or other static state joins this collection: one at a time, one Game, the real AstroMan.Main, per process.
    // Keep these tests synchronous: MonoGame blocks forever on a content load from another thread than the Game's.
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    public class GameFixture
    {
        static Game fGame;

        public GameFixture()
        {
            if (fGame != null)
                return;
            fGame = new AstroMan.Main();
            fGame.RunOneFrame();
        }

        // Steps the game as it runs, frame by frame, until its game time has gone on by Seconds
        public static void Run(float Seconds)
        {
            double End = Core.UpdateTime.TotalGameTime.TotalSeconds + Seconds;
            while (Core.UpdateTime.TotalGameTime.TotalSeconds < End)
                fGame.RunOneFrame();
        }
    }
}
