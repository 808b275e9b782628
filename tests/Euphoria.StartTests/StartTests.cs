using Xunit;

namespace Euphoria.Tests
{
    [Collection(StartedGame.ourCollection)]
    public class StartTests
    {
        StartedGame myStart;

        /// <summary>
        /// xUnit hands every class of the collection the same StartedGame, so the program starts
        /// only once for all of them.
        /// </summary>
        public StartTests(StartedGame aStart)
        {
            myStart = aStart;
        }

        // The save device, the options and the saved game, the engine and its renderer, the scripts and databases,
        // the intro video, the sign-in, then the main menu (StartedGame runs the frames).
        [Fact]
        public void TheGameStartsThroughTheIntroToTheMainMenu()
        {
            // VideoMode only has to have been on top at some frame before the menu; by now the
            // video is gone.
            Assert.True(myStart.myHasPlayedIntro);
        }
    }
}
