// LevelTests: the placeholder levels played from the program's start: Level Select, the campaign from Start Game
// and Continue to its end, the avatar's controls in a level, the pause menu, and a level cleared and saved. The
// collection's StartedGame starts the program; each test begins and ends in the main menu.
using System;
using System.Linq;
using EuphoriaGame;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static Euphoria.Tests.StartedGame;

namespace Euphoria.Tests
{
    [Collection(StartedGame.ourCollection)]
    public class LevelTests
    {
        StartedGame myGame;

        public LevelTests(StartedGame aGame)
        {
            myGame = aGame;
        }

        static GameState Save
        {
            get { return Root.Instance.myGameState; }
        }

        static string LevelId(string aName)
        {
            // Level ids are the level's .fbx path with backslashes, as myLevelFileName holds it.
            return "Levels\\" + aName + "\\" + aName + ".fbx";
        }

        // Points at a main menu button (Continue, when a save has campaign progress, comes before Start Game) and
        // chooses it.
        void Choose(string aButton)
        {
            myGame.UntilTop("MainMenuMode");
            // Gives the menu's buttons time to come in before pointing.
            myGame.Wait(1.5);
            // Continue is not in this list and gives -1; it is mapped to the first button below.
            int lButton = Array.IndexOf(new string[] { "Start Game", "Level Select", "Options", "Credits", "Exit" }, aButton);
            if (Save.myCampaignProgression != -1)
            {
                lButton = aButton == "Continue" ? 0 : lButton + 1;
            }
            // Buttons are 80 pixels apart from y = 120. Example: Start Game with a save that has
            // progress is button 1, at y = 200.
            myGame.PointAt(100, 120 + 80 * lButton);
            myGame.Press(Key.Return);
        }

        void Play()
        {
            // Waiting for LoadingMode first means a LevelMode already on top cannot pass the wait
            // before the new level loads.
            myGame.UntilTop("LoadingMode");
            myGame.UntilTop(nameof(LevelMode));
            myGame.Wait(0.5);
        }

        // From the start, straight ahead to the exit 20 m away.
        void WalkToTheExit()
        {
            myGame.Key(Key.W, true);
            myGame.UntilTop("LevelCleared", 20);
            myGame.Key(Key.W, false);
            myGame.Wait(0.2);
        }

        [Fact]
        public void LevelSelectPagesThroughTheFourteenLevelsLaunchesTheClickedOneAndShowsItsStars()
        {
            Choose("Level Select");
            myGame.UntilTop("SelectLevelMode");
            myGame.Wait(1);
            // Four levels a page, a column of two at a time: five clicks on the right arrow show the last two columns.
            for (int i = 0; i < 5; i++)
            {
                myGame.PointAt(1760, 520);
                myGame.Click(1);
            }
            // The level in the last column that this test expects to be Steam_Level_12.
            myGame.PointAt(1040, 620);
            myGame.Click(1);
            Play();
            Assert.Equal(LevelId("Steam_Level_12"), Level.myLevel.myLevelFileName);

            WalkToTheExit();
            LevelState lRecord = Save.GetLevelState(LevelId("Steam_Level_12"));
            Assert.True(lRecord.HasCleared);
            // The straight walk to the exit earns all three stars.
            Assert.Equal(3, lRecord.myStarCount);
            myGame.Press(Key.Escape);
            myGame.UntilTop("SelectLevelMode");
            myGame.Wait(1);

            // With the keyboard: A and D go back to the first column and on to the last, Enter plays the chosen level.
            for (int i = 0; i < 12; i++)
            {
                // Six A's are enough to reach the first column from anywhere; six D's go on to the
                // last.
                myGame.Press(i < 6 ? Key.A : Key.D);
            }
            myGame.Press(Key.Return);
            Play();
            Assert.Equal(LevelId("Steam_Level_12"), Level.myLevel.myLevelFileName);
            myGame.Press(Key.Escape);
            myGame.UntilTop(nameof(ExitMenuMode));
            myGame.Press(Key.Return);
            myGame.UntilTop("SelectLevelMode");
            myGame.Wait(1);
            myGame.Press(Key.Escape);
            myGame.UntilTop("MainMenuMode");
        }

        [Fact]
        public void StartGamePlaysTheFirstLevelItsClearIsSavedReplayedAndContinuedAndContinueResumesTheCampaign()
        {
            Choose("Start Game");
            Play();
            Assert.Equal(LevelId("SciFi_Level_01"), Level.myLevel.myLevelFileName);

            WalkToTheExit();
            // Read back from the save file, so the test shows the clear was written to disk and is
            // not only in memory.
            GameState lSaved = StartedGame.ReadSave<GameState>("TemporalitySave.xml");
            // Clearing the first level moves the campaign's progression to 1.
            Assert.Equal(1, lSaved.myCampaignProgression);
            Assert.True(lSaved.GetLevelState(LevelId("SciFi_Level_01")).HasCleared);

            myGame.Wait(0.5);
            // The replay button of the LevelCleared screen.
            myGame.PointAt(620, 965);
            myGame.Click(1);
            Play();
            Assert.Equal(LevelId("SciFi_Level_01"), Level.myLevel.myLevelFileName);
            WalkToTheExit();
            myGame.Wait(0.5);
            // Escape on LevelCleared goes on to the next level.
            myGame.Press(Key.Escape);
            Play();
            Assert.Equal(LevelId("SciFi_Level_02"), Level.myLevel.myLevelFileName);
            // The level's song comes in as it loads.
            myGame.Wait(2.5);
            Assert.Equal("PT_02_Domicile_walkway", MediaPlayer.Queue.ActiveSong.Name);
            myGame.ExitToMenu();

            Choose("Continue");
            Play();
            Assert.Equal(LevelId("SciFi_Level_02"), Level.myLevel.myLevelFileName);
            myGame.ExitToMenu();
        }

        [Fact]
        public void TheAvatarWalksRelativeToTheCameraTurnsWithTheMouseJumpsAndSprintsOnTimePoints()
        {
            Choose("Start Game");
            Play();
            Vector3 lStart = StartedGame.Player.myPlayerAvatar.myPosition;
            myGame.Hold(Key.W, 0.5);
            myGame.Wait(0.5);
            Vector3 lAhead = StartedGame.Player.myPlayerAvatar.myPosition;
            // W goes to -Z while drifting in X by less than a quarter of the distance covered.
            // Example: 4 m ahead allows less than 1 m sideways.
            Assert.True(lAhead.Z < lStart.Z - 1 && Math.Abs(lAhead.X - lStart.X) < 0.25f * (lStart.Z - lAhead.Z), "W: " + lStart + " to " + lAhead);
            myGame.Hold(Key.D, 0.5);
            myGame.Wait(0.5);
            Vector3 lRight = StartedGame.Player.myPlayerAvatar.myPosition;
            Assert.True(lRight.X > lAhead.X + 1 && Math.Abs(lRight.Z - lAhead.Z) < 0.25f * (lRight.X - lAhead.X), "D: " + lAhead + " to " + lRight);

            // The mouse turns the camera to the right: W then leads to the right as well as ahead.
            PresentationParameters lWindow = Nemesis3D.Core.Instance.myDevice.PresentationParameters;
            for (int i = 0; i < 3; i++)
            {
                // Each call points 300 pixels right of the window's centre, turning the camera
                // right.
                myGame.Point(lWindow.BackBufferWidth / 2 + 300, lWindow.BackBufferHeight / 2);
            }
            myGame.Hold(Key.W, 0.5);
            Vector3 lTurned = StartedGame.Player.myPlayerAvatar.myPosition;
            // After the turn, W gains X by at least half of its Z progress.
            Assert.True(lTurned.X > lRight.X + 0.5f * (lRight.Z - lTurned.Z), "W after turning: " + lRight + " to " + lTurned);

            // A jump rises about 0.75 m and lands again.
            float lHighest = 0;
            myGame.Key(Key.Space, true);
            myGame.Until(() =>
            {
                lHighest = Math.Max(lHighest, StartedGame.Player.myPlayerAvatar.myPosition.Y);
                // A landing counts only once Y is back at exactly 0 after having risen past 0.5.
                return lHighest > 0.5f && StartedGame.Player.myPlayerAvatar.myPosition.Y == 0;
            }, "jump and landing", 5);
            myGame.Key(Key.Space, false);

            // Walking costs no time points, sprinting does.
            float lTimePoints = StartedGame.Player.myTimeScore;
            myGame.Hold(Key.D, 0.5);
            // Exact equality: walking must not spend any time points.
            Assert.Equal(lTimePoints, StartedGame.Player.myTimeScore);
            myGame.Key(Key.LeftShift, true);
            myGame.Hold(Key.A, 0.5);
            myGame.Key(Key.LeftShift, false);
            Assert.True(StartedGame.Player.myTimeScore < lTimePoints, "time points " + lTimePoints + " to " + StartedGame.Player.myTimeScore);
            myGame.ExitToMenu();
        }

        [Fact]
        public void ThePauseMenuReturnsRestartsOpensTheOptionsAndExitsToTheMenu()
        {
            Choose("Start Game");
            Play();
            myGame.Hold(Key.W, 0.5);
            Assert.True(StartedGame.Player.myPlayerAvatar.myPosition.Z < -1);

            myGame.Press(Key.Escape);
            myGame.UntilTop(nameof(ExitMenuMode));
            // Down once moves to Restart in the pause menu.
            myGame.Press(Key.Down);
            myGame.Press(Key.Return);
            Play();
            // The restart puts the avatar back at its starting Z.
            Assert.True(Math.Abs(StartedGame.Player.myPlayerAvatar.myPosition.Z) < 0.1f);

            myGame.Press(Key.Escape);
            myGame.UntilTop(nameof(ExitMenuMode));
            // Down twice moves to Options.
            myGame.Press(Key.Down);
            myGame.Press(Key.Down);
            myGame.Press(Key.Return);
            myGame.UntilTop("OptionsMode");
            myGame.Wait(1);
            // In a level the options open on Invert Y, which A (left) turns over and back.
            OptionsData lOptions = (OptionsData)Root.Instance.myModeStack.Peek().GetType().GetField("myOptionsData",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Root.Instance.myModeStack.Peek());
            bool lInverse = lOptions.myInverseYFlag;
            myGame.Press(Key.A);
            Assert.NotEqual(lInverse, lOptions.myInverseYFlag);
            myGame.Press(Key.A);
            Assert.Equal(lInverse, lOptions.myInverseYFlag);
            myGame.Press(Key.Escape);
            myGame.UntilTop(nameof(ExitMenuMode));
            // Down once again restarts the level, which is why it is still the first level.
            myGame.Press(Key.Down);
            myGame.Press(Key.Return);
            myGame.UntilTop(nameof(LevelMode));
            Assert.Equal(LevelId("SciFi_Level_01"), Level.myLevel.myLevelFileName);
            myGame.ExitToMenu();
        }

        [Fact]
        public void AfterTheFourteenthLevelToBeContinuedAndTheCreditsLeadBackToTheMainMenu()
        {
            Choose("Start Game");
            Play();
            // As a save holding progress up to the last level would have it.
            Save.myCampaignProgression = 13;
            myGame.ExitToMenu();
            Choose("Continue");
            Play();
            Assert.Equal(LevelId("Steam_Level_12"), Level.myLevel.myLevelFileName);
            WalkToTheExit();
            myGame.Press(Key.Escape);
            myGame.UntilTop("ToBeContinued");
            myGame.UntilTop("CreditsMode", 10);
            myGame.Wait(1);
            myGame.Press(Key.Escape);
            myGame.UntilTop("MainMenuMode");
        }
    }
}
