// LevelMechanicsTests: the placeholder level's moving and dangerous parts and the debug keys, in the started
// program: each test starts the first level from the main menu's Start Game and leaves it again through the pause
// menu's Exit To Menu.
using System;
using EuphoriaGame;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Xunit;
using static Euphoria.Tests.StartedGame;

namespace Euphoria.Tests
{
    /// <summary>
    /// Every class in this collection shares the one started program, so xUnit runs these tests one
    /// after another, never side by side.
    /// </summary>
    [Collection(StartedGame.ourCollection)]
    public class LevelMechanicsTests : IDisposable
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
            myStart.StartLevel();
            // The cast throws if another mode came on top as the level started.
            return (LevelMode)Root.Instance.myModeStack.Peek();
        }

        // Walks forward and right (W and D) along the line x = -z, where the turntable and the platform stand, or
        // backwards and right (S and D) along the line x = z, to x = aX.
        void WalkTo(float aX, bool aForward = true)
        {
            // The walk stops on the first check that finds X at or past aX, so the avatar can
            // overshoot a little.
            Walk(aForward ? Key.W : Key.S, Key.D, () => Position.X >= aX, "x = " + aX);
        }

        // Walks with the keys aWay and aSide held until aCondition holds.
        void Walk(Key aWay, Key aSide, Func<bool> aCondition, string aWhat)
        {
            myStart.Key(aWay, true);
            myStart.Key(aSide, true);
            myStart.Until(aCondition, aWhat, 10);
            myStart.Key(aWay, false);
            myStart.Key(aSide, false);
            // Lets the avatar come to rest after the keys go up, so positions read next have
            // settled.
            myStart.Wait(0.3);
        }

        // Enters TimeScaleMode and rewinds (A) to aFrame, or as far as time edit goes back.
        void RewindTo(int aFrame)
        {
            myStart.ClickUntilTop("TimeScaleMode");
            myStart.Key(Key.A, true);
            // The rewind cannot reach before the frame after the spawn, so the target is clamped
            // there. Without the clamp, a request for an earlier frame would wait until the
            // timeout. Example: spawn frame 10 and aFrame 5 stop at frame 11.
            myStart.Until(() => Frame <= Math.Max(aFrame, StartedGame.Player.mySpawnFrame + 1), "frame " + aFrame, 20);
            myStart.Key(Key.A, false);
            myStart.Wait(0.1);
        }

        // From DeathMode, rewinds to aFrame and plays on from there: the avatar lives again.
        void RecoverTo(int aFrame)
        {
            RewindTo(aFrame);
            myStart.ClickUntilTop("LevelMode");
            // A second in the level: still being in LevelMode afterwards shows that the avatar
            // stays alive and is not merely shown for one frame.
            myStart.Wait(1);
            Assert.Equal("LevelMode", StartedGame.TopMode());
        }

        // Back to the main menu, however the test ended.
        public void Dispose()
        {
            // At most eight steps, so a mode that never leaves cannot hang the collection.
            for (int i = 0; i < 8 && StartedGame.TopMode() != "MainMenuMode"; i++)
            {
                string lTop = StartedGame.TopMode();
                if (lTop == "LevelMode" || lTop == "TimeScaleMode")
                {
                    // A test that failed mid-walk leaves keys held; they are released so the next
                    // test does not start moving.
                    myStart.Key(Key.W, false);
                    myStart.Key(Key.A, false);
                    myStart.Key(Key.S, false);
                    myStart.Key(Key.D, false);
                    myStart.Press(Key.Escape);
                }
                else if (lTop == "DeathMode")
                {
                    // A left click leaves DeathMode.
                    myStart.Click(1);
                }
                else
                {
                    // Any other mode (menus, message boxes) goes on with Return.
                    myStart.Press(Key.Return);
                }
                myStart.Wait(0.5);
            }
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
            // Each O lowers the exposure by 0.025 and each P raises it by as much. Example: from
            // e, O gives e - 0.025, and two P give e + 0.025. Compared to 4 decimals.
            Assert.Equal(lExposure - 0.025f, lLevel.myAutoExposure, 4);
            myStart.Press(ourP);
            myStart.Press(ourP);
            Assert.Equal(lExposure + 0.025f, lLevel.myAutoExposure, 4);

            // The second presses turn the drawing flags back, so they are as the test found them.
            myStart.Press(ourF1);
            myStart.Press(ourF2);
            myStart.Press(ourF4);
            Assert.False(Root.Instance.myMap.myRenderDebug);
            Assert.False(Root.Instance.myPlatformHandler.myIsRenderingDebug);
            Assert.False(lPortals.myRenderDebug);
            Assert.True(lLevel.myRenderGUIFlag);
            myStart.ExitToMenu();
        }

        // J33: standing on the platform starts it (PlatformStart's script), it carries the avatar along +X until
        // PlatformStop's script stops it; a rewind puts it back where it started.
        [Fact]
        public void ThePlatformCarriesTheAvatarAndARewindPutsItBack()
        {
            EnterLevel();
            GameObject lPlatform = Root.Instance.myEntities.GetEntity("Platform");
            // Its starting place, to one decimal.
            Assert.Equal(22, lPlatform.myPosition.X, 1);
            int lWalkFrame = Frame;
            WalkTo(21);
            // Passing x = 23 shows that the platform started on its own, with nothing else pushing
            // it.
            myStart.Until(() => lPlatform.myPosition.X > 23, "the platform moving", 5);
            myStart.Until(() => !Root.Instance.myPlatformHandler.GetPlatform("PlatformRide").IsMoving(), "the platform stopped", 10);
            Assert.InRange(lPlatform.myPosition.X, 23, 29);
            // The avatar rode along: it ends within 2.5 of the platform's X.
            Assert.InRange(Position.X - lPlatform.myPosition.X, -2.5f, 2.5f);
            // Y stays about 0.3, so the avatar is standing on the platform and has not fallen off
            // it.
            Assert.Equal(0.3f, Position.Y, 1);

            // lWalkFrame was taken before the walk, so this rewinds to before the platform
            // started.
            RewindTo(lWalkFrame);
            Assert.Equal(22, lPlatform.myPosition.X, 1);
            // Leaves time edit first; ExitToMenu starts from the level.
            myStart.ClickUntilTop("LevelMode");
            myStart.ExitToMenu();
        }

        // J33: walking through TurntableSwitch turns the Turntable's part clockwise while the avatar is in it
        // (StartRotateCW on enter), and leaving it stops the turn (StopRotateCW on exit).
        [Fact]
        public void TheTurntableTurnsWhileTheAvatarCrossesItsSwitch()
        {
            EnterLevel();
            RotTarget lTurntable = Root.Instance.myRotTargets.GetRotTarget("Turntable");
            bool lWasTurning = false;
            myStart.Key(Key.W, true);
            myStart.Key(Key.D, true);
            myStart.Until(() =>
            {
                // Sampled on every check of the walk, because the turn exists only while the
                // avatar is inside the switch and is gone by the end.
                lWasTurning |= Root.Instance.myPlatformHandler.GetRotInstance(lTurntable) != null;
                return Position.X >= 18;
            }, "x = 18", 10);
            myStart.Key(Key.W, false);
            myStart.Key(Key.D, false);
            myStart.Wait(0.3);
            Assert.True(lWasTurning);
            // A clockwise turn lowers the value.
            Assert.True(lTurntable.myCurrentValue < -0.01f, "turned to " + lTurntable.myCurrentValue);
            Assert.Null(Root.Instance.myPlatformHandler.GetRotInstance(lTurntable));
            float lTurned = lTurntable.myCurrentValue;
            myStart.Wait(0.5);
            // Exact equality after half a second shows that the turn stopped outright and is not
            // just slowing down.
            Assert.Equal(lTurned, lTurntable.myCurrentValue);
            myStart.ExitToMenu();
        }

        // J34: the shooter behind and right of the start fires back along the line x = z on its timer while its oscillator swings its gun;
        // its bullets take the avatar's health until it dies (DeathMode), and a rewind recovers it.
        [Fact]
        public void TheShootersBulletsKillTheAvatarAndARewindRecoversIt()
        {
            EnterLevel();
            Nemesis3D.Instance lShooter = Root.Instance.myEntities.GetEntity("Shooter").GetInstance();
            Matrix lAim = lShooter.myOrientation;
            int lWalkFrame = Frame;
            WalkTo(34, false);
            myStart.UntilTop("DeathMode", 15);
            // A changed orientation shows that the oscillator swung the gun while it fired.
            Assert.NotEqual(lAim, lShooter.myOrientation);

            RecoverTo(lWalkFrame);
            myStart.ExitToMenu();
        }

        // J34: the level's decorator list gives the entity Swinger an oscillator, which swings its node gun.
        [Fact]
        public void TheDecoratedEntitySwings()
        {
            EnterLevel();
            Common.Animation.TransformationNodeInstance lGun = Root.Instance.myEntities.GetEntity("Swinger").GetInstance().myHierarachy.GetChildById("gun").myTransformationNodeInstance;
            Matrix lSwing = lGun.myOverRide;
            myStart.Wait(0.5);
            Assert.NotEqual(lSwing, lGun.myOverRide);
            Assert.NotEqual(Matrix.Identity, lGun.myOverRide);
            myStart.ExitToMenu();
        }

        // J35: the lethal floor behind and left of the start kills the avatar that walks onto it; a rewind recovers it.
        [Fact]
        public void TheLethalFloorKillsAndARewindRecovers()
        {
            EnterLevel();
            int lWalkFrame = Frame;
            myStart.Key(Key.S, true);
            myStart.Key(Key.A, true);
            myStart.UntilTop("DeathMode", 10);
            myStart.Key(Key.S, false);
            myStart.Key(Key.A, false);
            // The death happened on the lethal floor, around x = -20, not somewhere else on the
            // walk.
            Assert.InRange(Position.X, -24, -16);

            RecoverTo(lWalkFrame);
            myStart.ExitToMenu();
        }

        // J32, J35: the platform forward and left of the start is TemporalityFielded: started by stepping on it, it
        // stays where it went when time is rewound to before the walk, and goes on moving afterwards.
        [Fact]
        public void TheTimeLockedPlatformKeepsItsPlaceThroughARewind()
        {
            EnterLevel();
            GameObject lPlatform = Root.Instance.myEntities.GetEntity("TimeLockedPlatform");
            int lWalkFrame = Frame;
            Walk(Key.W, Key.A, () => Position.X <= -13, "x = -13");
            myStart.Until(() => lPlatform.myPosition.X < -16, "the platform moving", 5);
            RewindTo(lWalkFrame);
            // After the rewind the platform is still past x = -16, while the avatar is back near
            // the start.
            Assert.True(lPlatform.myPosition.X < -16, "rewound to " + lPlatform.myPosition);
            Assert.True(Position.X > -5, "the avatar rewound to " + Position);
            float lKept = lPlatform.myPosition.X;
            myStart.ClickUntilTop("LevelMode");
            myStart.Wait(0.5);
            Assert.True(Root.Instance.myPlatformHandler.GetPlatform("TimeLockedRide").IsMoving());
            // Back in the level, the platform moves on from the place it kept.
            Assert.NotEqual(lKept, lPlatform.myPosition.X);
            myStart.ExitToMenu();
        }

        // J35: the laser forward and left of the start, across the line x = z at x = -32, pushes back the avatar that
        // walks into it.
        [Fact]
        public void TheLaserPushesTheAvatarBack()
        {
            EnterLevel();
            // Exactly one laser, so the force segments below can only come from it.
            Assert.Single(Root.Instance.myGameObjects.myLasers);
            myStart.Key(Key.W, true);
            myStart.Key(Key.A, true);
            myStart.Until(() => Position.X < -30, "x = -30", 10);
            // Keeps pushing into the laser for three seconds, so a push-back that gave out would
            // let the avatar through.
            myStart.Wait(3);
            myStart.Key(Key.W, false);
            myStart.Key(Key.A, false);
            // The laser stands at x = -32; the avatar never got past it.
            Assert.True(Position.X > -32, "crossed the laser to " + Position);
            // The push-back is recorded as force segments.
            Assert.NotEmpty(Root.Instance.myCommandHandler.mySegmentHandler.mySpawnedForceSegmentStreams.mySegments);
            Assert.Equal("LevelMode", StartedGame.TopMode());
            myStart.ExitToMenu();
        }
    }
}
