// LevelScriptTests: the placeholder level's scripts in the started program: its area, data and time triggers run
// their scripts through ActionExecuter when the avatar walks, presses E or waits; its message boxes, hints, timer,
// journal and cinematic show in their modes. Each test plays level 1 from the main menu and leaves it through the
// pause menu. The collection's StartedGame starts the program.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Common.Triggers;
using EuphoriaGame;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Xunit;
using static Euphoria.Tests.StartedGame;

namespace Euphoria.Tests
{
    [Collection(StartedGame.ourCollection)]
    public class LevelScriptTests
    {
        static readonly Key ourE = new Key(8, 'e');
        static readonly Key ourF5 = new Key(62, 0x4000003E);

        StartedGame myStart;

        public LevelScriptTests(StartedGame aStart)
        {
            myStart = aStart;
        }

        static Trigger GetTrigger(string aName)
        {
            return Common.Root.Instance.myTriggerDictionary.GetTrigger(aName);
        }

        // The timed effects shown now (hints among them).
        static IList TimedEffects()
        {
            // Reads a private field by name; if it is renamed, GetField gives null and GetValue
            // throws a NullReferenceException.
            return (IList)typeof(EuphoriaGame.TimedEffects.TimedEffectHandler).GetField("myTimedEffects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Root.Instance.myTimedEffects);
        }

        static bool ShowsHint()
        {
            // A hint is recognised only by the name of its effect's type.
            return TimedEffects().Cast<object>().Any(e => e.GetType().Name == "ImageWithTextBelow");
        }

        static bool CrateIsEnabled()
        {
            Nemesis3D.Instance lCrate = Nemesis3D.Core.Instance.myLogicRenderer.myScene.GetInstance("Crate");
            return (bool)typeof(Nemesis3D.Instance).GetField("myIsEnabled", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lCrate);
        }

        static int Counter()
        {
            // The cast throws if Counter is not a DataTrigger.
            return ((DataTrigger)GetTrigger("Counter")).myActiveDataCounter;
        }

        // Enter turns the message box's pages until the level is back on top; answers how many it took.
        int CloseMessageBox(string aMode = "MessageBoxMode")
        {
            int lPresses = 0;
            while (StartedGame.TopMode() == aMode)
            {
                // Ten presses at most, so a box that never closes fails the test instead of
                // looping.
                Assert.True(++lPresses < 10, "the message box does not close");
                myStart.Press(Key.Return);
                myStart.Wait(0.3);
            }
            return lPresses;
        }

        // Past the message box Welcome, to the switch, 12 m right of the start.
        void WalkToSwitch()
        {
            WalkUntil(Key.D, () => StartedGame.TopMode() == "MessageBoxMode", "message box");
            CloseMessageBox();
            // The switch stands at x = 12; walking stops just short of it.
            WalkUntil(Key.D, () => StartedGame.Player.myPlayerAvatar.myPosition.X > 11.5f, "switch");
        }

        // Holds aKey until aCondition holds.
        void WalkUntil(Key aKey, Func<bool> aCondition, string aWhat)
        {
            // The failure message carries the avatar's position and the camera, to tell where the
            // walk went wrong.
            myStart.HoldUntil(aKey, aCondition, aWhat + " (at " + StartedGame.Player.myPlayerAvatar.myPosition + ", looking " + Level.myCurrentInGamePlayer.myPlayerCamera.myOldTargetPos + " from " + Level.myCurrentInGamePlayer.myPlayerCamera.myOldFollowPos + ")", 20);
        }

        // Walking in right of the start shows the message box Welcome: MessageBoxMode types its first page, Enter
        // finishes it and turns to the second (with an image), and the last Enter returns to the level.
        [Fact]
        public void WalkingInShowsAMessageBoxOfTwoPages()
        {
            myStart.StartLevel();
            WalkUntil(Key.D, () => StartedGame.TopMode() == "MessageBoxMode", "message box");
            // The box comes up only once the avatar has passed x = 4.5.
            Assert.True(StartedGame.Player.myPlayerAvatar.myPosition.X > 4.5f);
            int lPresses = CloseMessageBox();
            // Two pages take at least two presses: one for each page.
            Assert.True(lPresses >= 2, "closed after " + lPresses);
            Assert.Equal("LevelMode", StartedGame.TopMode());
            myStart.ExitToMenu();
        }

        // The switch fires on E only (its key is ACT): it hands the avatar the key Red and counts Counter down. The
        // door takes only the holder of Red: it counts Counter to zero, hides and animates the crate, adds an image
        // and shows a hint. At zero Counter starts the time trigger Countdown (its VisualTimer on the HUD, a breath
        // handler on it), whose script shows a hint five seconds later. A second's stay at Delayed sets a reset point
        // and shows the crate again.
        [Fact]
        public void ScriptsRunOnEWithAKeyAtZeroAndAfterADelay()
        {
            myStart.StartLevel();
            WalkToSwitch();
            myStart.Wait(0.5);
            Assert.Null(StartedGame.Player.myPlayerAvatar.myKeys);
            // Counter starts at 2; the switch and the door each take one.
            Assert.Equal(2, Counter());
            myStart.Press(ourE);
            Assert.Equal("Red", StartedGame.Player.myPlayerAvatar.myKeys);
            Assert.Equal(1, Counter());

            Assert.False(GetTrigger("Countdown").GetEnabledFlag());
            WalkUntil(Key.D, () => Counter() == 0, "door");
            Assert.False(CrateIsEnabled());
            Assert.True(ShowsHint());
            Assert.True(GetTrigger("Countdown").GetEnabledFlag());
            // Waits for the door's hint to end, so the hint checked after Countdown fires must be
            // Countdown's own.
            myStart.Until(() => !ShowsHint(), "hint's end", 10);

            WalkUntil(Key.D, () => StartedGame.Player.myPlayerAvatar.myPosition.X > 23.5f, "delayed trigger");
            // Delayed needs a second's stay, so up to three are allowed.
            myStart.Until(CrateIsEnabled, "crate shown", 3);
            Assert.NotEmpty(Root.Instance.myCommandHandler.mySegmentHandler.myResetPointSegments.mySegments);

            // Countdown turns off when it fires.
            myStart.Until(() => !GetTrigger("Countdown").GetEnabledFlag(), "time trigger's fire", 10);
            Assert.True(ShowsHint());
            myStart.ExitToMenu();
        }

        // The key picked up by a script is a recorded segment: rewinding past the E press in time edit takes it
        // away again and counts Counter back up.
        [Fact]
        public void ARewindUndoesTheScriptsSegments()
        {
            myStart.StartLevel();
            WalkToSwitch();
            myStart.Press(ourE);
            Assert.Equal("Red", StartedGame.Player.myPlayerAvatar.myKeys);
            myStart.Wait(1);
            myStart.ClickUntilTop("TimeScaleMode");
            // The E press was over a second ago; four seconds of A rewind well past it.
            myStart.Hold(Key.A, 4);
            myStart.ClickUntilTop("LevelMode");
            Assert.Null(StartedGame.Player.myPlayerAvatar.myKeys);
            Assert.Equal(2, Counter());
            myStart.ExitToMenu();
        }

        // A tutorial gate: Gate, behind the start, refuses time edit (a left click stays in the level) until Allow,
        // further back, allows it again, switches Gate off through Triggers.GetTrigger and shows the journal's page.
        [Fact]
        public void TimeEditIsRefusedUntilATriggerAllowsIt()
        {
            myStart.StartLevel();
            WalkUntil(Key.S, () => !Root.Instance.AllowedInput.EnterTimeEdit, "gate");
            myStart.Button(1, true);
            // A few frames with the button down, so the game sees the press before the check.
            myStart.Frames(3);
            myStart.Wait(0.5);
            Assert.Equal("LevelMode", StartedGame.TopMode());
            // Released before walking on, so the later ClickUntilTop starts from a button that is
            // up.
            myStart.Button(1, false);
            myStart.Frames(3);
            myStart.Wait(0.1);
            WalkUntil(Key.S, () => Root.Instance.AllowedInput.EnterTimeEdit, "allowing trigger");
            Assert.False(GetTrigger("Gate").GetEnabledFlag());
            myStart.UntilTop("JournalMode", 10);
            CloseMessageBox("JournalMode");
            // Entering time edit and leaving it again shows that Allow let it back in.
            myStart.ClickUntilTop("TimeScaleMode");
            myStart.ClickUntilTop("LevelMode");
            myStart.ExitToMenu();
        }

        // E by the journal Diary, left of the start, opens its page in JournalMode; Enter closes it.
        [Fact]
        public void EByAJournalOpensIt()
        {
            myStart.StartLevel();
            WalkUntil(Key.A, () => StartedGame.Player.myPlayerAvatar.myPosition.X < -9.5f, "journal");
            myStart.Wait(0.3);
            myStart.Press(ourE);
            myStart.UntilTop("JournalMode", 10);
            CloseMessageBox("JournalMode");
            Assert.Equal("LevelMode", StartedGame.TopMode());
            myStart.ExitToMenu();
        }

        // Cinema, left of the start and behind it, starts the cinematic Flyby: CutSceneMode flies its own camera
        // along the clip's path, runs the script keyframe, which plays the level's recorded run from its second
        // second, and returns to the level at the clip's end.
        [Fact]
        public void ATriggerStartsACinematicThatPlaysARecordedRun()
        {
            myStart.StartLevel();
            // A stays held through the walk, so the avatar goes back and left together.
            myStart.Key(Key.A, true);
            WalkUntil(Key.S, () => StartedGame.TopMode() == "CutSceneMode", "cinematic");
            myStart.Key(Key.A, false);
            CutSceneMode lCinematic = (CutSceneMode)Root.Instance.myModeStack.Peek();
            Nemesis3D.CameraInstance lCamera = Nemesis3D.Core.Instance.myLogicRenderer.myScene.GetCameraInstance();
            Microsoft.Xna.Framework.Vector3 lStart = lCamera.myPosition;
            EuphoriaGame.Segments.SegmentHandler lLevelsSegments = Root.Instance.myCommandHandler.mySegmentHandler;
            myStart.Until(() => lCinematic.myRecording != null, "recording", 10);
            // The cinematic plays the run on a segment handler of its own; the level's handler is
            // not the one in use.
            Assert.NotSame(lLevelsSegments, Root.Instance.myCommandHandler.mySegmentHandler);
            // The run plays from past its start, so the frame is already at least 50.
            Assert.True(Common.Root.Instance.myCurrentFrame >= 50, "at frame " + Common.Root.Instance.myCurrentFrame);
            myStart.Wait(0.5);
            Assert.NotEqual(lStart, lCamera.myPosition);
            myStart.UntilTop("LevelMode", 20);
            myStart.ExitToMenu();
        }

        // F5 in a level saves the run so far under the level's name where Game.PlayRecording reads it.
        [Fact]
        public void F5SavesTheRunWhereCinematicsPlayIt()
        {
            // A relative path: it is looked up from the working directory the tests run in.
            string lFile = Path.Combine("Content", "Recordings", "SciFi Level 01.recording");
            // With no file yet, MinValue lets any write count as newer.
            DateTime lBefore = File.Exists(lFile) ? File.GetLastWriteTimeUtc(lFile) : DateTime.MinValue;
            myStart.StartLevel();
            myStart.Hold(Key.W, 0.5);
            myStart.Press(ourF5);
            Assert.True(File.GetLastWriteTimeUtc(lFile) > lBefore);
            Assert.True(new FileInfo(lFile).Length > 0);
            myStart.ExitToMenu();
        }
    }
}
