// StartedGame: the real program, started once for the tests of this process that need it running (the collection
// "Started game"): as Program.Main starts it with -forcewindowed, frame by frame, up to its main menu. The game's
// singletons are made once per process, and disposing a game shuts MonoGame's sound down, so they share one.
using System;
using System.Diagnostics;
using EuphoriaGame;
using EuphoriaGame.Modes;
using Xunit;

namespace Euphoria.Tests
{
    public class StartedGame : IDisposable
    {
        public const string ourCollection = "Started game";
        public Game1 myGame;
        public bool myHasPlayedIntro;

        public static string TopMode()
        {
            return Root.Instance.myModeStack.Count == 0 ? null : Root.Instance.myModeStack.Peek().GetType().Name;
        }

        public StartedGame()
        {
            typeof(Game1).Assembly.GetType("Euphoria.Program").GetField("ForceFullScreen").SetValue(null, true);
            myGame = new Game1();
            Stopwatch lClock = Stopwatch.StartNew();
            while (TopMode() != "MainMenuMode")
            {
                Assert.True(lClock.Elapsed < TimeSpan.FromSeconds(90), "no main menu after " + lClock.Elapsed + ", on top: " + TopMode());
                myGame.RunOneFrame();
                myHasPlayedIntro |= TopMode() == nameof(VideoMode);
            }
            myGame.RunOneFrame();
        }

        public void Dispose()
        {
            myGame.Exit();
            myGame.Dispose();
        }
    }

    [CollectionDefinition(StartedGame.ourCollection)]
    public class StartedGameCollection : ICollectionFixture<StartedGame>
    {
    }
}
