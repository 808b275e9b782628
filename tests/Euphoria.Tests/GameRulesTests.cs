using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Common.Events;
using Common.Triggers;
using EasyStorage;
using EuphoriaGame;
using EuphoriaGame.CommandHandler;
using EuphoriaGame.Input;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Nemesis3D;
using Xunit;
using ScriptAction = Common.Events.Action;

namespace Euphoria.Tests
{
    // The command handler and a level's triggers, driven frame by frame as LevelMode plays forwards and as
    // TimeScaleMode steps backwards and forwards while the player edits time.
    [Collection("Script globals")]
    public class RewindTests
    {
        /// <summary>
        /// Root instances are process-wide. The "Script globals" collection keeps xUnit from
        /// running these tests in parallel with the others that use them.
        /// </summary>
        static Common.Root Clock { get { return Common.Root.Instance; } }
        readonly CommandHandler myHandler;

        /// <summary>
        /// Every test starts at frame 0, with no recorded commands, no triggers and a fresh time
        /// trigger container.
        /// </summary>
        public RewindTests()
        {
            Common.Root.CreateInstance(null);
            Root.CreateInstance(null, null, null);
            myHandler = Root.Instance.myCommandHandler;
            // Scripts that call "Command." reach this handler, as the timer test's script does.
            ActionExecuter.Defaults.SetPropertyValue("Command", myHandler);
            myHandler.Clear();
            Clock.myTriggerDictionary.Clear();
            Clock.myTimeTriggerContainer = new TimeTriggerContainer();
            Clock.ResetTime();
        }

        // Restored as LevelMode.LoadLevel restores a level's triggers.
        static T Add<T>(T aTrigger, bool aEnabled = true) where T : Trigger
        {
            Clock.myTriggerDictionary.myTriggers.Add(aTrigger.GetName(), aTrigger);
            aTrigger.myIsEnabledFlag = aEnabled;
            aTrigger.Restore();
            return aTrigger;
        }

        static DataTrigger AddCounter(int aCount)
        {
            // The empty script lets the counter go down without anything firing.
            return Add(new DataTrigger("Counter") { myOnFire = new ScriptAction(""), myDataCounter = aCount });
        }

        // aFrameLogic stands for what the game's objects do in the frame it is given.
        void Play(int aFrames, Action<int> aFrameLogic)
        {
            // Each frame runs the handler first, then the frame logic, then the time triggers,
            // with the clock at the frame's end: frame 0 runs at 1 * myFrameTime.
            for (int i = 0; i < aFrames; i++, Clock.myCurrentFrame++)
            {
                Clock.myCurrentTime = (Clock.myCurrentFrame + 1) * Clock.myFrameTime;
                myHandler.Update(true);
                aFrameLogic(Clock.myCurrentFrame);
                Clock.myTimeTriggerContainer.Update(Clock.myCurrentTime, true, true);
            }
        }

        /// <summary>
        /// Steps one frame at a time. A backward step evaluates the frame before the current one at
        /// that frame's start, so going from 10 to 4 evaluates frames 9 down to 4. myTimeEditMode
        /// is on only during each step.
        /// </summary>
        void EditTo(int aFrame)
        {
            while (Clock.myCurrentFrame != aFrame)
            {
                bool lForward = aFrame > Clock.myCurrentFrame;
                int lFrame = lForward ? Clock.myCurrentFrame : Clock.myCurrentFrame - 1;
                Clock.myCurrentTime = (lForward ? lFrame + 1 : lFrame) * Clock.myFrameTime;
                myHandler.mySegmentHandler.myTimeEditMode = true;
                myHandler.Evaluate(lFrame, lForward, false, false);
                Clock.myTimeTriggerContainer.Update(Clock.myCurrentTime, false, lForward);
                Clock.myCurrentFrame += lForward ? 1 : -1;
                myHandler.mySegmentHandler.myTimeEditMode = false;
            }
        }

        [Fact]
        public void RewindUndoesAndReplayRedoesCountsAndANewTimelineForgetsTheOldFuture()
        {
            // Starting at 5, decreases at frames 2 and 6 leave 3. Rewinding to 4 undoes frame 6
            // (4), and going forward to 8 redoes it (3).
            DataTrigger lCounter = AddCounter(5);
            Play(10, f => { if (f == 2 || f == 6) myHandler.DecreaseTrigger("Counter"); });

            EditTo(4);
            Assert.Equal(4, lCounter.myActiveDataCounter);
            EditTo(8);
            Assert.Equal(3, lCounter.myActiveDataCounter);

            EditTo(4);
            // Cutting the streams at frame 4 drops frame 6's decrease. The new run decreases at
            // frame 8 instead, and rewinding to 1 undoes only frames 8 and 2, back to 5.
            myHandler.TruncateTriggerAndAnimationStreams(Clock.myCurrentFrame);
            Play(6, f => { if (f == 8) myHandler.DecreaseTrigger("Counter"); });
            Assert.Equal(3, lCounter.myActiveDataCounter);
            EditTo(1);
            Assert.Equal(5, lCounter.myActiveDataCounter);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void RewindingPastADisableEnablesTheTriggerUnlessItWorksInTimeScale(bool aWorksInTimeScale, bool aEnabledBefore)
        {
            // The door is disabled at frame 3. A rewind to 2 enables it again only when
            // myWorksInTimeScale is false, and replaying to 5 disables it either way.
            AreaTrigger lDoor = Add(new AreaTrigger("Door") { myWorksInTimeScale = aWorksInTimeScale });
            Play(6, f => { if (f == 3) myHandler.DisableTrigger("Door"); });

            EditTo(2);
            Assert.Equal(aEnabledBefore, lDoor.GetEnabledFlag());
            EditTo(5);
            Assert.False(lDoor.GetEnabledFlag());
        }

        // Spawning a clone in the time edit (InGamePlayer.SpawnCharacter) drops the points spent after its frame.
        // The avatars need the level's content to be made; here only which one spent the points counts.
        [Fact]
        public void TimeScoreDeltaCountsOnlyPointsSpentInTheTimelineThatStands()
        {
            Controller lFirst = (Controller)RuntimeHelpers.GetUninitializedObject(typeof(PlayerAvatar));
            // 5 points at frame 10 plus 10 at frame 20 give 15.
            Play(21, f => { if (f == 10 || f == 20) myHandler.UpdateTimePoints(lFirst, f == 10 ? 5 : 10); });
            Assert.Equal(15f, myHandler.mySegmentHandler.CalclateTimeScoreDelta());

            EditTo(15);
            // Points after frame 15 (the 10 at frame 20) are dropped before the 12 are added, so
            // the total is 5 + 12 + the clone's 2.
            myHandler.TruncateTimePoints(lFirst, Clock.myCurrentFrame);
            myHandler.UpdateTimePoints(lFirst, 12);
            myHandler.TruncateTriggerAndAnimationStreams(Clock.myCurrentFrame);
            Controller lClone = (Controller)RuntimeHelpers.GetUninitializedObject(typeof(PlayerAvatar));
            Play(5, f => { if (f == 17) myHandler.UpdateTimePoints(lClone, 2); });

            Assert.Equal(5f + 12f + 2f, myHandler.mySegmentHandler.CalclateTimeScoreDelta());
        }

        // The timer runs "Command.DisableTrigger(Timer);" before its own script.
        [Fact]
        public void ATimersScriptReachesTheCommandHandlerAndRewindReArmsTheTimerWithoutFiringTwice()
        {
            DataTrigger lCounter = AddCounter(2);
            AreaTrigger lDoor = Add(new AreaTrigger("Door"));
            ScriptAction lScript = new ScriptAction("Command.DecreaseTrigger(Counter); Command.DisableTrigger(Door)");
            // Added disabled, and enabled by a script at frame 0. It is also handed to the time
            // trigger container, whose Update drives it.
            TimeTrigger lTimer = Add(new TimeTrigger("Timer") { myTimeToTrigger = 0.05f, myOnFire = lScript }, false);
            Clock.myTimeTriggerContainer.AddTrigger(lTimer);

            Play(6, f => { if (f == 0) new ScriptAction("Command.EnableTrigger(Timer)").Execute(); });
            Assert.Equal(1, lCounter.myActiveDataCounter);
            Assert.False(lDoor.GetEnabledFlag() || lTimer.GetEnabledFlag());

            // Rewinding to 2 undoes the timer's firing: the counter is back at 2, and the door and
            // the timer are enabled again.
            EditTo(2);
            Assert.Equal(2, lCounter.myActiveDataCounter);
            Assert.True(lDoor.GetEnabledFlag() && lTimer.GetEnabledFlag());

            // Replaying fires the timer once more, leaving the counter at 1 rather than 0.
            EditTo(6);
            Assert.Equal(1, lCounter.myActiveDataCounter);
            Assert.False(lDoor.GetEnabledFlag() || lTimer.GetEnabledFlag());
        }
    }

    /// <summary>
    /// Returns the same state on every call, whatever the elapsed time.
    /// </summary>
    sealed class FixedController : InputController
    {
        public InputState myState;

        public InputState GetState(float aElapsedTime)
        {
            return myState;
        }
    }

    [Collection("Script globals")]
    public class InputMergeTests
    {
        readonly InputManager myManager = new InputManager();
        readonly FixedController myPad = new FixedController();
        readonly FixedController myKeys = new FixedController();

        public InputMergeTests()
        {
            Root.CreateInstance(null, null, null);
            // myInverseYFlag is the reason the merged camera Y comes out negative.
            Root.Instance.GlobalOptionsData = new OptionsData { myInverseYFlag = true };
            myManager.AttachController(myPad);
            myManager.AttachController(myKeys);
        }

        InputState Merge()
        {
            myManager.Update(0.02f, false);
            return myManager.GetState();
        }

        [Fact]
        public void MergedRequestsHoldForOneFrameWithTimeWarpClampedAndCameraScaledAndInverted()
        {
            // Jump and time-warp toggle are OR-ed across controllers. Camera X sums to 0.015 and
            // comes out 0. Y sums to 0.2, is scaled by 7.536, then flipped.
            myPad.myState = new InputState { jumpRequested = true, elapsedTimeTimeWarp = 0.8f, cameraRotation = new Vector2(0.01f, 0.1f) };
            myKeys.myState = new InputState { toggleTimeWarpRequested = true, elapsedTimeTimeWarp = 0.8f, cameraRotation = new Vector2(0.005f, 0.1f) };

            InputState lState = Merge();
            Assert.True(lState.jumpRequested && lState.toggleTimeWarpRequested);
            Assert.False(lState.spawnTimelineRequested);
            Assert.Equal(3.0f, lState.elapsedTimeTimeWarp, 4);
            Assert.Equal(0.0f, lState.cameraRotation.X);
            Assert.Equal(-0.2f * 7.536f, lState.cameraRotation.Y, 3);

            // With both states empty nothing is requested, so no request outlasts the frame it was
            // made in.
            myPad.myState = myKeys.myState = new InputState();
            lState = Merge();
            Assert.False(lState.jumpRequested || lState.toggleTimeWarpRequested);
            Assert.Equal(0.0f, lState.elapsedTimeTimeWarp);
        }

        /// <summary>
        /// 0.1 + 0 stays inside the dead zone, giving 0. 0.4 + 0.4 = 0.8 squares to 0.64, and -0.6
        /// squares to -0.36 with its sign kept.
        /// </summary>
        [Theory]
        [InlineData(0.1f, 0.0f, 0.0f)]
        [InlineData(0.4f, 0.4f, 0.64f)]
        [InlineData(-0.3f, -0.3f, -0.36f)]
        public void SidewaysMovementIsSummedIgnoredInsideTheDeadZoneAndSquaredKeepingItsSign(float aPadX, float aKeysX, float aExpectedX)
        {
            myPad.myState.playerMovement = new Vector2(aPadX, 0);
            myKeys.myState.playerMovement = new Vector2(aKeysX, 0);

            Assert.Equal(aExpectedX, Merge().playerMovement.X, 4);
        }
    }

    // The level-cleared screen that LevelMode.ModeFinished opens only loads pictures: an engine whose content
    // loads nothing stands in for the real one.
    sealed class NoContent : ContentManager
    {
        /// <summary>
        /// ContentManager needs a service provider; an empty container fills that need.
        /// </summary>
        public NoContent() : base(new GameServiceContainer())
        {
        }

        public override T Load<T>(string aAssetName)
        {
            // Every asset loads as default(T), null for reference types.
            return default(T);
        }
    }

    [Collection("Script globals")]
    public class LevelProgressTests : IDisposable
    {
        const string Hub = @"Levels\Hub\Hub.fbx";
        /// <summary>
        /// The private static engine instance of Core is set by reflection and reset to null in
        /// Dispose.
        /// </summary>
        static readonly FieldInfo ourEngine = typeof(Core).GetField("ourInstance", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// A fresh random folder per test keeps saves from different tests apart.
        /// </summary>
        readonly string myDataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string myOldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        // The save device is made ready as Game1.Initialize does it.
        public LevelProgressTests()
        {
            // XDG_DATA_HOME is pointed at the test folder before the save device is made, and
            // restored in Dispose.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", myDataHome);
            Common.Root.CreateInstance(null);
            Root.CreateInstance(null, null, null);
            Root.Instance.myGameState = new GameState();
            Root.Instance.mySaveDevice = new SharedSaveDevice();
            Root.Instance.mySaveDevice.PromptForDevice();
            Root.Instance.mySaveDevice.Update(new GameTime());
            // No constructor runs; myContent is the only field set.
            Core lEngine = (Core)RuntimeHelpers.GetUninitializedObject(typeof(Core));
            lEngine.myContent = new NoContent();
            ourEngine.SetValue(null, lEngine);
        }

        public void Dispose()
        {
            ourEngine.SetValue(null, null);
            Root.Instance.myModeStack.Clear();
            Root.Instance.mySaveDevice = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", myOldDataHome);
            Directory.Delete(myDataHome, true);
        }

        static void ClearLevel(string aLevelFile, float aTimePointsLeft)
        {
            InGamePlayer lPlayer = (InGamePlayer)RuntimeHelpers.GetUninitializedObject(typeof(InGamePlayer));
            lPlayer.myTimeScore = aTimePointsLeft;
            // Star limits 100, 200 and 300 are shared by every cleared level.
            Common.LevelEndScreenData lLimits = new Common.LevelEndScreenData { my1StarLimit = 100, my2StarLimit = 200, my3StarLimit = 300 };
            new LevelMode { myLevel = new Common.LevelWrapper { myLevelFileName = aLevelFile, myEnData = lLimits }, myCurrentInGamePlayer = lPlayer }.ModeFinished();
        }

        // As Game1.LoadOptions and Game1.LoadSave read a file.
        static T Load<T>(string aFileName)
        {
            XmlSerializer lSerializer = new XmlSerializer(typeof(T));
            T lData = default(T);
            Assert.True(Root.Instance.mySaveDevice.FileExists(Root.Instance.SaveContainer, aFileName));
            Root.Instance.mySaveDevice.Load(Root.Instance.SaveContainer, aFileName, aStream => lData = (T)lSerializer.Deserialize(aStream));
            return lData;
        }

        /// <summary>
        /// A limit must be beaten, not met. 301 gives 3 stars, 300 gives 2, 150 gives 1, and 100
        /// gives 0.
        /// </summary>
        [Theory]
        [InlineData(301f, 3)]
        [InlineData(300f, 2)]
        [InlineData(150f, 1)]
        [InlineData(100f, 0)]
        public void ClearingALevelEarnsAStarForEachLimitItsTimePointsBeat(float aTimePointsLeft, int aStars)
        {
            ClearLevel(Hub, aTimePointsLeft);

            LevelState lState = Root.Instance.myGameState.GetLevelState(Hub);
            Assert.Equal((true, aStars), (lState.HasCleared, lState.myStarCount));
        }

        // LevelMode.SaveGameState saves as each level is cleared.
        [Fact]
        public void OnlyABetterRunReplacesTheRecordedOneWhateverTheCaseOfTheLevelNameAndIsWhatLoadsBack()
        {
            // The worse run of 150 leaves 250 recorded, and a lookup in other letter case finds
            // the same entry.
            ClearLevel(Hub, 250f);
            ClearLevel(Hub, 150f);
            Assert.Equal(250f, Root.Instance.myGameState.GetLevelState(@"levels\hub\HUB.FBX").myMaxTimeOver);
            // The upper-case name updates that one entry rather than adding a second, as the
            // single loaded entry shows.
            ClearLevel(Hub.ToUpper(), 350f);

            GameState lLoaded = Load<GameState>(Root.Instance.SaveFileName);
            Assert.Single(lLoaded.myLevelData);
            Assert.Equal(350f, lLoaded.GetLevelState(@"LEVELS\HUB\hub.fbx").myMaxTimeOver);
            Assert.Equal(3, lLoaded.GetLevelState(Hub).myStarCount);
            Assert.Equal(2, lLoaded.myCampaignProgression);
        }

        // The options are saved as OptionsMode.SaveOptions does, next to the progress.
        [Fact]
        public void OptionsSavedNextToTheProgressLoadBackWithIt()
        {
            // Clearing a level first writes the progress file that is loaded back below.
            ClearLevel(Hub, 250f);
            OptionsData lOptions = new OptionsData { myUseFullscreen = true, mySelectedGraphicsLevel = 2, myMusicLevel = 0.25f, myInverseYFlag = true,
                myDisplayMode = new DisplayMode { Width = 1280, Height = 720 } };
            XmlSerializer lSerializer = new XmlSerializer(typeof(OptionsData));
            Root.Instance.mySaveDevice.SaveAsync(Root.Instance.SaveContainer, Root.Instance.OptionsFileName, aStream => lSerializer.Serialize(aStream, lOptions));

            OptionsData lLoaded = Load<OptionsData>(Root.Instance.OptionsFileName);
            Assert.True(Load<GameState>(Root.Instance.SaveFileName).GetLevelState(Hub).HasCleared);
            Assert.Equal((true, 2, 0.25f, true, "1280x720"),
                (lLoaded.myUseFullscreen, lLoaded.mySelectedGraphicsLevel, lLoaded.myMusicLevel, lLoaded.myInverseYFlag, lLoaded.myDisplayMode.ToString()));
        }
    }
}
