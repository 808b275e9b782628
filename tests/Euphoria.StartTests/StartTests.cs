using System;
using System.Diagnostics;
using EuphoriaGame;
using EuphoriaGame.Modes;
using Xunit;

namespace Euphoria.Tests
{
    public class StartTests
    {
        static string TopMode()
        {
            return Root.Instance.myModeStack.Count == 0 ? null : Root.Instance.myModeStack.Peek().GetType().Name;
        }

        // As Program.Main starts it with -forcewindowed, frame by frame: the save device, the options and the
        // saved game, the engine and its renderer, the scripts and databases, the intro video, the sign-in.
        [Fact]
        public void TheGameStartsThroughTheIntroToTheMainMenu()
        {
            typeof(Game1).Assembly.GetType("Euphoria.Program").GetField("ForceFullScreen").SetValue(null, true);
            using (Game1 lGame = new Game1())
            {
                Stopwatch lClock = Stopwatch.StartNew();
                bool lHasPlayedIntro = false;
                while (TopMode() != "MainMenuMode")
                {
                    Assert.True(lClock.Elapsed < TimeSpan.FromSeconds(90), "no main menu after " + lClock.Elapsed + ", on top: " + TopMode());
                    lGame.RunOneFrame();
                    lHasPlayedIntro |= TopMode() == nameof(VideoMode);
                }
                Assert.True(lHasPlayedIntro);
                lGame.RunOneFrame();
                lGame.Exit();
            }
        }
    }
}
