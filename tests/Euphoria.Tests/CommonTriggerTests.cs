using System.Collections.Generic;
using Common;
using Common.Animation;
using Common.Events;
using Common.Triggers;
using Microsoft.Xna.Framework;
using Xunit;

namespace Euphoria.Tests
{
    // Records the calls that trigger actions make through the script system.
    public class ScriptProbe
    {
        public List<string> myCalls = new List<string>();

        public void Hit(string aWhat)
        {
            myCalls.Add(aWhat);
        }

        public void DisableTrigger(string aName)
        {
            myCalls.Add("disable " + aName);
        }
    }

    /// <summary>
    /// Tests in this collection run one after another, since they all set the static Root and
    /// ActionExecuter.Defaults.
    /// </summary>
    [Collection("Script globals")]
    public class CommonTriggerTests
    {
        readonly ScriptProbe myProbe = new ScriptProbe();

        public CommonTriggerTests()
        {
            // xUnit builds the class anew for each test, so this runs before every test, with a
            // new probe.
            Root.CreateInstance(null);
            Root.Instance.myIsResetingFlag = false;
            ActionExecuter.Defaults.SetPropertyValue("Probe", myProbe);
            // Triggers call DisableTrigger through Command, and this binding is what puts "disable
            // Timer" into myCalls.
            ActionExecuter.Defaults.SetPropertyValue("Command", myProbe);
        }

        static Common.Events.Action Act(string aWhat)
        {
            // E.g. Act("enter") becomes the script "Probe.Hit(enter)".
            return new Common.Events.Action("Probe.Hit(" + aWhat + ")");
        }

        AreaTrigger MakeArea(string aKey, float aDelay)
        {
            AreaTrigger lTrigger = new AreaTrigger("Area");
            lTrigger.myOnEnter = Act("enter");
            lTrigger.myOnFirstEnter = Act("first");
            lTrigger.myOnExit = Act("exit");
            lTrigger.myDelayedOnEnter = Act("delayed");
            lTrigger.myOnDelayedExit = Act("delayedexit");
            lTrigger.myBoundingSphere = new BoundingSphere(Vector3.Zero, 2.0f);
            lTrigger.myKey = aKey;
            lTrigger.myDelayTime = aDelay;
            lTrigger.myIsEnabledFlag = true;
            lTrigger.Restore();
            return lTrigger;
        }

        static void Frame(AreaTrigger aTrigger, Vector3 aPosition, string aKey, bool aAction, float aTime)
        {
            // Intersect first, then Update with the same time, as one frame runs them.
            aTrigger.Intersect(aPosition, true, aKey, aAction, aTime);
            aTrigger.Update(aTime, true, true);
        }

        [Fact]
        public void AreaTriggerFiresFirstEnterOnceThenEnterDelayedAndExit()
        {
            AreaTrigger lTrigger = MakeArea(null, 0.5f);
            // Enters at 1.0 with a 0.5 s delay. At 1.2 only 0.2 s have passed, and by 1.6 it is
            // 0.6 s, so "delayed" fires there.
            Frame(lTrigger, Vector3.Zero, null, false, 1.0f);
            Frame(lTrigger, Vector3.Zero, null, false, 1.2f);
            Frame(lTrigger, Vector3.Zero, null, false, 1.6f);
            // Leaving at 1.8 fires exit and the delayed exit. Entering again at 2.0 fires enter
            // but not first.
            Frame(lTrigger, new Vector3(10, 0, 0), null, false, 1.8f);
            Frame(lTrigger, Vector3.Zero, null, false, 2.0f);

            Assert.Equal(new[] { "first", "enter", "delayed", "exit", "delayedexit", "enter" }, myProbe.myCalls);
        }

        [Fact]
        public void AreaTriggerIgnoresPositionsOutsideItsCylinder()
        {
            AreaTrigger lTrigger = MakeArea(null, 0);
            // Y 4.5 lies above the cylinder and X 2.5 beyond its radius of 2. (1.5, 3.5, 0) lies
            // inside both.
            Frame(lTrigger, new Vector3(0, 4.5f, 0), null, false, 1.0f);
            Frame(lTrigger, new Vector3(2.5f, 0, 0), null, false, 1.1f);

            Assert.Empty(myProbe.myCalls);
            Assert.True(lTrigger.Intersects(new Vector3(1.5f, 3.5f, 0)));
        }

        [Theory]
        [InlineData("BLUE", "BLUE", false, true)]
        [InlineData("BLUE", "RED", false, false)]
        [InlineData("!BLUE", "BLUE", false, false)]
        [InlineData("!BLUE", null, false, true)]
        [InlineData("ACT", null, true, true)]
        [InlineData("ACT", null, false, false)]
        public void AreaTriggerMatchesKeysAndAct(string aTriggerKey, string aAvatarKey, bool aAction, bool aFires)
        {
            // A delay of 100 keeps the delayed action from ever firing in these tests.
            AreaTrigger lTrigger = MakeArea(aTriggerKey, 100);
            Frame(lTrigger, Vector3.Zero, aAvatarKey, aAction, 1.0f);

            Assert.Equal(aFires, myProbe.myCalls.Contains("enter"));
        }

        [Fact]
        public void AreaTriggerStaysSilentWhileTheGameResets()
        {
            AreaTrigger lTrigger = MakeArea(null, 100);
            Root.Instance.myIsResetingFlag = true;
            Frame(lTrigger, Vector3.Zero, null, false, 1.0f);
            Root.Instance.myIsResetingFlag = false;

            Assert.Empty(myProbe.myCalls);
        }

        [Fact]
        public void DataTriggerFiresWhenItsCounterReachesZero()
        {
            DataTrigger lTrigger = new DataTrigger("Data");
            lTrigger.myOnFire = Act("fire");
            lTrigger.myDataCounter = 2;
            lTrigger.myIsEnabledFlag = true;
            lTrigger.Restore();

            // The counter goes 2, 1, 2, 1, 0, and only reaching 0 fires.
            lTrigger.Decrease();
            Assert.Empty(myProbe.myCalls);
            lTrigger.Increase();
            lTrigger.Decrease();
            lTrigger.Decrease();
            Assert.Equal(new[] { "fire" }, myProbe.myCalls);

            lTrigger.Restore();
            // Restore refills the counter, but once disabled, reaching 0 fires nothing.
            lTrigger.Disable();
            lTrigger.Decrease();
            lTrigger.Decrease();
            Assert.Single(myProbe.myCalls);
        }

        static TimeTrigger MakeTimer(float aNow)
        {
            // Set before the trigger is made, so its 1 s runs from 3.0 to 4.0 in the test that
            // follows.
            Root.Instance.myCurrentTime = aNow;
            TimeTrigger lTrigger = new TimeTrigger("Timer");
            lTrigger.myOnFire = Act("time");
            lTrigger.myTimeToTrigger = 1.0f;
            lTrigger.Restore();
            lTrigger.Enable();
            return lTrigger;
        }

        [Fact]
        public void TimeTriggerFiresOnceAfterItsTimeAndDisablesItself()
        {
            TimeTrigger lTrigger = MakeTimer(3.0f);

            lTrigger.Update(3.5f, true, true);
            // At 4.5 the time has passed, but the third argument false holds the firing back.
            lTrigger.Update(4.5f, true, false);
            Assert.Empty(myProbe.myCalls);
            lTrigger.Update(4.5f, true, true);
            lTrigger.Update(5.5f, true, true);

            // It disables itself before its action, and 5.5 fires nothing more.
            Assert.Equal(new[] { "disable Timer", "time" }, myProbe.myCalls);
            Assert.False(lTrigger.GetEnabledFlag());
        }

        [Fact]
        public void TimeTriggerDisarmsWithoutFiringWhenTriggeringIsNotAllowed()
        {
            TimeTrigger lTrigger = MakeTimer(0.0f);

            // Past its time with triggering not allowed, it turns off without calling anything.
            lTrigger.Update(2.0f, false, true);

            Assert.Empty(myProbe.myCalls);
            Assert.False(lTrigger.GetEnabledFlag());
        }

        [Theory]
        [InlineData(0.5, 10.0f)]
        [InlineData(1.5, 15.0f)]
        [InlineData(2.0, 20.0f)]
        [InlineData(2.75, 35.0f)]
        [InlineData(9.0, 40.0f)]
        public void AnimationCurveInterpolatesBetweenKeyFrames(double aTime, float aExpected)
        {
            // Worked: before the first key frame the value stays 10 and after the last it stays
            // 40. 2.75 gives 20 + 0.75 * 20 = 35. The duration is the last key frame's time, 3.0,
            // not the span of 2.0 from the first.
            AnimationCurve lCurve = new AnimationCurve(new List<ValueKeyFrame>
            {
                new ValueKeyFrame(1.0, 10.0f),
                new ValueKeyFrame(2.0, 20.0f),
                new ValueKeyFrame(3.0, 40.0f),
            });

            Assert.Equal(3.0f, lCurve.myDuration);
            Assert.Equal(aExpected, lCurve.GetValueForTime(aTime), 3);
        }
    }
}
