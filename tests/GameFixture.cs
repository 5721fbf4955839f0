using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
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
        // The keys held down, as the game reads them through Keyboard.GetState
        static readonly List<Keys> fKeys = new List<Keys>();
        /// <summary>
        /// The process id in the folder name keeps saves apart between test processes running at
        /// once.
        /// </summary>
        public static readonly string SaveRoot = Path.Combine(Path.GetTempPath(), "AstroManTests" + Environment.ProcessId);

        public GameFixture()
        {
            // The static guard keeps it to one Game per process, however many times xUnit builds
            // the fixture.
            if (fGame != null)
                return;
            EasyStorage.SaveDevice.SaveRoot = SaveRoot;
            fGame = new AstroMan.Main();
            fGame.Components.Add(new Clock(fGame));
            fGame.RunOneFrame();
            // From here on, Keyboard reads its keys from fKeys, so Press changes what the game
            // sees by editing that list.
            typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { fKeys });
        }

        // The game's time, which goes on while the game is paused
        class Clock : GameComponent
        {
            /// <summary>
            /// Moves only when RunOneFrame runs an Update, so time spent outside the game's frames
            /// does not count.
            /// </summary>
            public static double Seconds;
            public Clock(Game Game) : base(Game) { }
            public override void Update(GameTime Time) { Seconds = Time.TotalGameTime.TotalSeconds; }
        }

        // Steps the game as it runs, frame by frame, until its game time has gone on by Seconds
        public static void Run(float Seconds)
        {
            RunUntil(() => false, Seconds);
        }
        // Runs until the condition holds, for at most Seconds of game time
        public static bool RunUntil(Func<bool> Condition, float Seconds)
        {
            double End = Clock.Seconds + Seconds;
            while (!Condition() && Clock.Seconds < End)
                fGame.RunOneFrame();
            // Checked again, so a run that ends on the time limit returns false unless the
            // condition held at the last frame.
            return Condition();
        }
        // Holds a key down for Seconds, then lets it go
        public static void Press(Keys Key, float Seconds = 0.1f)
        {
            fKeys.Add(Key);
            Run(Seconds);
            fKeys.Remove(Key);
            // The extra 0.1 seconds with the key up makes the next Press of the same key a new
            // press, not a longer hold.
            Run(0.1f);
        }
    }
}
