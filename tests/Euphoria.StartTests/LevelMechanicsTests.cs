// LevelMechanicsTests: the placeholder level's moving and dangerous parts and the debug keys, in the started
// program: each test starts the first level from the main menu's Start Game and leaves it again through the pause
// menu's Exit To Menu.
using EuphoriaGame;
using EuphoriaGame.Modes;
using Xunit;

namespace Euphoria.Tests
{
    [Collection(StartedGame.ourCollection)]
    public class LevelMechanicsTests
    {
        static readonly Key ourF1 = new Key(58, 0x4000003A);
        static readonly Key ourF2 = new Key(59, 0x4000003B);
        static readonly Key ourF4 = new Key(61, 0x4000003D);
        static readonly Key ourO = new Key(18, 'o');
        static readonly Key ourP = new Key(19, 'p');

        StartedGame myStart;

        public LevelMechanicsTests(StartedGame aStart)
        {
            myStart = aStart;
        }

        // Start Game (the button after Continue where a save has campaign progress), once the menu's buttons have
        // come in.
        LevelMode EnterLevel()
        {
            myStart.Wait(2);
            if (Root.Instance.myGameState.myCampaignProgression != -1)
            {
                myStart.Press(Key.Down);
            }
            myStart.Press(Key.Return);
            myStart.UntilTop("LevelMode");
            myStart.Wait(0.3);
            return (LevelMode)Root.Instance.myModeStack.Peek();
        }

        void LeaveLevel()
        {
            myStart.Press(Key.Escape);
            myStart.UntilTop("ExitMenuMode");
            myStart.Press(Key.Return);
            myStart.UntilTop("MainMenuMode");
            myStart.Wait(0.3);
        }

        // J36: F1 the map's and the platforms' debug drawing, F2 the portals', F4 the HUD, O and P the exposure.
        [Fact]
        public void TheDebugKeysToggleWhatTheyName()
        {
            LevelMode lLevel = EnterLevel();
            Nemesis3D.PortalManager lPortals = Nemesis3D.Core.Instance.myLogicRenderer.myScene.myPortalManager;
            float lExposure = lLevel.myAutoExposure;

            myStart.Press(ourF1);
            Assert.True(Root.Instance.myMap.myRenderDebug);
            Assert.True(Root.Instance.myPlatformHandler.myIsRenderingDebug);
            myStart.Press(ourF2);
            Assert.True(lPortals.myRenderDebug);
            myStart.Press(ourF4);
            Assert.False(lLevel.myRenderGUIFlag);
            myStart.Press(ourO);
            Assert.Equal(lExposure - 0.025f, lLevel.myAutoExposure, 4);
            myStart.Press(ourP);
            myStart.Press(ourP);
            Assert.Equal(lExposure + 0.025f, lLevel.myAutoExposure, 4);

            myStart.Press(ourF1);
            myStart.Press(ourF2);
            myStart.Press(ourF4);
            Assert.False(Root.Instance.myMap.myRenderDebug);
            Assert.False(Root.Instance.myPlatformHandler.myIsRenderingDebug);
            Assert.False(lPortals.myRenderDebug);
            Assert.True(lLevel.myRenderGUIFlag);
            LeaveLevel();
        }
    }
}
