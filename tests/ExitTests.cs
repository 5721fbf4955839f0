/*
 * Runs the built game as its own process with saves under the fixture's folder. It focuses the
 * game's window with xdotool and presses Up then z until the process ends, and fails if the game
 * has not exited after ten rounds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    // The game run as a user runs it, its window given keys by xdotool
    [Collection("Game")]
    public class ExitTests
    {
        static void XDoTool(string Arguments)
        {
            using (Process Tool = Process.Start(new ProcessStartInfo("xdotool", Arguments) { RedirectStandardOutput = true }))
                Tool.WaitForExit();
        }
        static string Window(int ProcessId)
        {
            // With --sync, xdotool waits until the process has a window; the first line of its
            // output is that window's id.
            ProcessStartInfo Info = new ProcessStartInfo("xdotool", "search --sync --pid " + ProcessId) { RedirectStandardOutput = true };
            using (Process Tool = Process.Start(Info))
                return Tool.StandardOutput.ReadLine();
        }

        [Fact]
        public void ExitOnTheTitleMenuEndsTheProgram()
        {
            ProcessStartInfo Info = new ProcessStartInfo("dotnet", "AstroMan.dll") { WorkingDirectory = AppContext.BaseDirectory };
            Info.Environment["XDG_DATA_HOME"] = GameFixture.SaveRoot;
            using (Process Game = Process.Start(Info))
            {
                string GameWindow = Window(Game.Id);
                XDoTool("windowfocus --sync " + GameWindow);
                // Once the title menu is up, Up goes round from Begin to Exit
                bool Exited = false;
                // Each round waits 3 seconds, sends the keys and gives the game 3 seconds to exit,
                // so the test gives up after roughly 70 seconds.
                for (int i = 0; i < 10 && !Exited; i++)
                {
                    Thread.Sleep(3000);
                    XDoTool("keydown Up sleep 0.05 keyup Up sleep 1 keydown z sleep 0.05 keyup z");
                    Exited = Game.WaitForExit(3000);
                }
                if (!Exited)
                    Game.Kill();
                // Focus goes back to this process's own window, found the same way.
                XDoTool("windowfocus " + Window(Environment.ProcessId));
                Assert.True(Exited);
            }
        }
    }
}
