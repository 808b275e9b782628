// TimeTests: time in the placeholder level, played from the program's start: time edit (rewind and fast-forward),
// time clones, the reset to a checkpoint, and death and recovery. The collection's StartedGame starts the
// program; each test begins and ends in the main menu.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using EuphoriaGame;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Xunit;
using static Euphoria.Tests.StartedGame;

namespace Euphoria.Tests
{
    [Collection(StartedGame.ourCollection)]
    public class TimeTests
    {
        /// <summary>
        /// Key has no R, so this class makes it, in the same scan code and key code form.
        /// </summary>
        static readonly Key ourR = new Key(21, 'r');

        StartedGame myGame;

        public TimeTests(StartedGame aGame)
        {
            myGame = aGame;
        }

        // 8 m ahead of the start, the way right and left is free of the level's scripted triggers.
        void WalkToTheLane()
        {
            // W walks toward negative Z, so "ahead" means Z below the start's.
            myGame.HoldUntil(Key.W, () => Position.Z < -8, "8 m ahead");
            myGame.Wait(0.5);
        }

        // The texts that blink on the screen (BlinkingTextEffect) among the timed effects.
        static string[] BlinkingTexts()
        {
            // The private field names are read by reflection, so renaming them breaks this at run
            // time, not at compile time.
            IEnumerable lEffects = (IEnumerable)typeof(EuphoriaGame.TimedEffects.TimedEffectHandler)
                .GetField("myTimedEffects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Root.Instance.myTimedEffects);
            return lEffects.Cast<object>().Where(aEffect => aEffect.GetType().Name == "BlinkingTextEffect")
                .Select(aEffect => (string)aEffect.GetType().GetField("myText", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aEffect))
                .ToArray();
        }

        [Fact]
        public void TimeEditRewindsAndReplaysTheWalkAndLeavingItCutsTheFutureAndItsTimePoints()
        {
            myGame.StartLevel();
            Vector3 lStart = Position;
            // Read before any walking, so it is the score the rewind must restore.
            float lScore = StartedGame.Player.myTimeScore;
            WalkToTheLane();

            // Sprinting right costs time points.
            myGame.Key(Key.LeftShift, true);
            myGame.Hold(Key.D, 1);
            myGame.Key(Key.LeftShift, false);
            Vector3 lWalked = Position;
            Assert.True(lWalked.X > 3, "walked to " + lWalked);
            Assert.True(StartedGame.Player.myTimeScore < lScore);

            myGame.Click(1);
            myGame.UntilTop(nameof(TimeScaleMode));
            int lFreezeFrame = Frame;

            // A scrubs backwards: the avatar goes back along its path; D forwards again.
            myGame.HoldUntil(Key.A, () => Position.X < lWalked.X - 2, "2 m back");
            // Scrubbing back takes the current frame below the frame time edit froze at.
            Assert.True(Frame < lFreezeFrame);
            Vector3 lBack = Position;
            int lBackFrame = Frame;
            myGame.HoldUntil(Key.D, () => Position.X > lBack.X + 1, "1 m forwards again");
            // Scrubbing forwards stays at or below the freeze frame.
            Assert.True(Frame > lBackFrame && Frame <= lFreezeFrame);

            // Back to the level's first frame, then out of time edit: the sprint's cost is cut away with the future.
            myGame.HoldUntil(Key.A, () => Frame == StartedGame.Player.mySpawnFrame + 1, "the level's first frame");
            Assert.Equal(lStart, Position);
            myGame.Click(1);
            myGame.UntilTop(nameof(LevelMode));
            Assert.True(Frame < lFreezeFrame);
            // Compared to 2 decimal places, since time points are floats that the sprint lowered
            // and the rewind raised again.
            Assert.Equal(lScore, StartedGame.Player.myTimeScore, 2);
            myGame.Wait(0.5);
            // With no input after leaving time edit, the cut walk is not replayed, so the avatar
            // stays at the start.
            Assert.Equal(lStart, Position);

            myGame.ExitToMenu();
        }

        [Fact]
        public void ATimeCloneSpawnedInTimeEditWalksBesideTheReplayedAvatarAndGoesAgainWhenRewoundPast()
        {
            myGame.StartLevel();
            WalkToTheLane();
            myGame.Hold(Key.D, 1);
            float lScore = StartedGame.Player.myTimeScore;

            // Rewound a little, the right button spawns a clone there, for what InGamePlayer computes.
            myGame.Click(1);
            myGame.UntilTop(nameof(TimeScaleMode));
            int lFreezeFrame = Frame;
            float lWalkedX = Position.X;
            myGame.HoldUntil(Key.A, () => Position.X < lWalkedX - 3, "3 m back");
            int lSpawnFrame = Frame;
            Assert.True(lSpawnFrame < lFreezeFrame);
            Vector3 lSpawnPosition = Position;
            myGame.Click(3);
            myGame.UntilTop(nameof(LevelMode));
            myGame.Wait(0.1);
            Assert.Equal(2, StartedGame.Player.myAvatars.Count);
            // Worked: 10 points, plus 0.02 twice per rewound frame. A clone spawned 100 frames
            // back costs 10 + 100 * 0.02 * 2 = 14. Compared to one decimal place.
            Assert.Equal(lScore - (10 + (lFreezeFrame - lSpawnFrame) * 0.02f * 2), StartedGame.Player.myTimeScore, 1);

            // The earlier avatar replays its walk to the right while the player steers the clone forwards.
            myGame.Hold(Key.W, 0.5);
            // Index 0 is the avatar that walked first and index 1 the clone, in spawn order.
            PlayerAvatar lEarlier = StartedGame.Player.myAvatars[0];
            PlayerAvatar lClone = StartedGame.Player.myAvatars[1];
            Assert.True(lEarlier.myPosition.X > lSpawnPosition.X + 1, "earlier avatar at " + lEarlier.myPosition + ", spawned at " + lSpawnPosition);
            Assert.True(lClone.myPosition.Z < lSpawnPosition.Z - 1, "clone at " + lClone.myPosition);

            // Rewound past the spawn, the clone is gone.
            myGame.Click(1);
            myGame.UntilTop(nameof(TimeScaleMode));
            // Five frames before the spawn, so the clone's own first frame is surely undone.
            myGame.HoldUntil(Key.A, () => Frame < lSpawnFrame - 5, "a frame before the spawn");
            Assert.Single(StartedGame.Player.myAvatars);
            myGame.Click(1);
            myGame.UntilTop(nameof(LevelMode));

            // With too few time points nothing spawns and the text says why.
            StartedGame.Player.SetTimeScore(5);
            myGame.Click(3);
            myGame.Wait(0.3);
            Assert.Single(StartedGame.Player.myAvatars);
            Assert.Contains("Insufficient TimePoints", BlinkingTexts());
            // A failed spawn leaves the score as it was.
            Assert.Equal(5, StartedGame.Player.myTimeScore);

            myGame.ExitToMenu();
        }

        [Fact]
        public void HoldingRAfterTheResetPointPutsTheWorldBackToIt()
        {
            myGame.StartLevel();
            WalkToTheLane();
            // The reset point is 5 m left, 2 m wide: walking through it adds the checkpoint.
            myGame.HoldUntil(Key.A, () => Position.X < -10, "10 m left of the start");
            Assert.Single(Root.Instance.myCommandHandler.mySegmentHandler.myResetPointSegments.mySegments);
            int lResetFrame = Root.Instance.myCommandHandler.mySegmentHandler.myResetPointSegments.mySegments[0].myStartFrame;
            int lFrame = Frame;

            // (R held for a tenth of a second, then a tenth of a second of play after it)
            myGame.Hold(ourR, 0.1);
            Assert.Equal(nameof(LevelMode), StartedGame.TopMode());
            // Put back to a frame within 30 after the checkpoint's start and at least 30 before
            // the frame R was pressed in.
            Assert.True(Frame > lResetFrame && Frame < lResetFrame + 30 && Frame < lFrame - 30, "frame " + Frame + ", reset point at " + lResetFrame);
            Assert.True(Position.X > -5 && Position.X < -2.5f, "reset to " + Position);

            myGame.ExitToMenu();
        }

        [Fact]
        public void JumpingOffThePlanesEdgeKillsAndTimeEditBringsTheAvatarBackToPlayOn()
        {
            myGame.StartLevel();
            WalkToTheLane();
            // The message box comes only on the first death, so the flag is read before dying.
            bool lIsFirstDeath = !Root.Instance.myPlayerHandler.GetCurrentPlayer().myHasDiedFlag;

            // The plane's right edge is 50 m away. Walking stops there; a jump while running, a few metres before
            // it, carries the avatar over it.
            myGame.Key(Key.D, true);
            // D stays held through the wait and the jump, so the jump is made running.
            myGame.Until(() => Position.X > 46, "the plane's edge", 15);
            myGame.Press(Key.Space);
            myGame.Until(() => StartedGame.TopMode() != nameof(LevelMode), "a death", 10);
            // Released only after the death, and before any later mode reads input.
            myGame.Key(Key.D, false);
            Assert.Equal("Timeline died by falling", StartedGame.Player.myDeathCause);
            if (lIsFirstDeath)
            {
                // Enter shows the whole text at once, Enter again closes the box.
                Assert.Equal("MessageBoxMode", StartedGame.TopMode());
                myGame.Wait(0.5);
                myGame.Press(Key.Return);
                myGame.Wait(0.2);
                myGame.Press(Key.Return);
            }
            myGame.UntilTop(nameof(DeathMode));

            // The left button enters time edit; rewound to before the jump, play goes on.
            myGame.Wait(0.5);
            myGame.Click(1);
            myGame.UntilTop(nameof(TimeScaleMode));
            // Y exactly 0 means on the plane, not in the air in the middle of the jump.
            myGame.HoldUntil(Key.A, () => Position.X < 45 && Position.Y == 0, "the plane before the jump");
            myGame.Click(1);
            myGame.UntilTop(nameof(LevelMode));
            float lX = Position.X;
            myGame.Hold(Key.A, 0.5);
            Assert.Equal(nameof(LevelMode), StartedGame.TopMode());
            Assert.True(Position.X < lX - 1, "walked to " + Position);
            Assert.Equal(0, Position.Y);

            myGame.ExitToMenu();
        }
    }
}
