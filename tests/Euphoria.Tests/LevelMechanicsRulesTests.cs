// LevelMechanicsRulesTests: the rules that the level's moving parts rest on, frame by frame at the game's fixed
// 0.02 s: a platform area's bounds (where a platform turns back, warps to or stops), a shooter's linear timer and an
// oscillator's swing, forwards and backwards in time.
using Common;
using EuphoriaGame.GameObjects;
using Microsoft.Xna.Framework;
using Xunit;

namespace Euphoria.Tests
{
    [Collection("Script globals")]
    public class LevelMechanicsRulesTests
    {
        public LevelMechanicsRulesTests()
        {
            Common.Root.CreateInstance(null);
        }

        static PlatformData Platform(params Box[] someBoxes)
        {
            PlatformArea lArea = new PlatformArea();
            lArea.myAreas.AddRange(someBoxes);
            lArea.CorrectMinMax();
            PlatformData lData = new PlatformData();
            lData.SetArea(lArea);
            return lData;
        }

        // A flat area (under 1 m high) bounds a platform in X and Z only; along its one box it is checked on the axis
        // it moves on; several boxes join into one path, whose outer bounds are where a warping platform goes back
        // to.
        [Fact]
        public void APlatformStaysInsideItsAreaBoxesOnTheAxisItMovesOn()
        {
            PlatformData lPath = Platform(new Box { MinX = 32, MinY = 0, MinZ = -22, MaxX = 22, MaxY = 0, MaxZ = -22 });
            Vector3 lAlongX = Vector3.UnitX * 1.5f;
            Assert.True(lPath.Inside(new Vector3(22, 0.3f, -22), lAlongX));
            Assert.True(lPath.Inside(new Vector3(31.9f, 5, -10), lAlongX));
            Assert.False(lPath.Inside(new Vector3(32.1f, 0, -22), lAlongX));
            Assert.False(lPath.Inside(new Vector3(21.9f, 0, -22), -lAlongX));

            PlatformData lTwoBoxes = Platform(new Box { MinX = 0, MinY = 0, MinZ = 0, MaxX = 10, MaxY = 0, MaxZ = 2 },
                new Box { MinX = 8, MinY = 0, MinZ = 2, MaxX = 10, MaxY = 0, MaxZ = 12 });
            Assert.True(lTwoBoxes.Inside(new Vector3(9, 0, 11), Vector3.UnitZ));
            Assert.False(lTwoBoxes.Inside(new Vector3(5, 0, 11), Vector3.UnitZ));
            Assert.Equal(0, lTwoBoxes.MinX());
            Assert.Equal(10, lTwoBoxes.MaxX());
            Assert.Equal(12, lTwoBoxes.MaxZ());

            PlatformData lLift = Platform(new Box { MinX = 0, MinY = 0, MinZ = 0, MaxX = 0, MaxY = 6, MaxZ = 0 });
            Assert.True(lLift.Inside(new Vector3(3, 5.9f, 3), Vector3.UnitY));
            Assert.False(lLift.Inside(new Vector3(0, 6.1f, 0), Vector3.UnitY));
        }

        // A linear timer fires once each time its time has gone by, and again as time runs back over it.
        [Fact]
        public void ALinearTimerFiresEachTimeItsTimeGoesByForwardsAndBackwards()
        {
            LinearTimer lTimer = new LinearTimer(new LinearTimeData { myTimeToTrigger = 0.5f });
            int lFired = 0;
            for (int i = 0; i < 78; i++)
            {
                lFired += lTimer.Update(1) ? 1 : 0;
            }
            Assert.Equal(3, lFired);
            int lBack = 0;
            for (int i = 0; i < 52; i++)
            {
                lBack += lTimer.Update(-1) ? 1 : 0;
            }
            Assert.Equal(2, lBack);
        }

        // An oscillator turns about Y at its speed from its start angle, turns back at its bounds, and retraces its
        // swing when time runs backwards.
        [Fact]
        public void AnOscillatorSwingsBetweenItsBoundsAndRetracesItsSwingBackwards()
        {
            OscilliatorData lData = new OscilliatorData { myNodeName = "gun", myMinAngle = -0.03f, myMaxAngle = 0.03f, myStartAngle = 0, myRotationSpeed = 0.1f, myStartDirection = 1 };
            Osciliator lSwing = new Osciliator(lData);
            float lMax = 0;
            float lMin = 0;
            for (int i = 0; i < 60; i++)
            {
                lSwing.Update(1, null);
                float lAngle = Angle(lSwing);
                Assert.InRange(lAngle, -0.0301f, 0.0301f);
                lMax = System.Math.Max(lMax, lAngle);
                lMin = System.Math.Min(lMin, lAngle);
            }
            Assert.Equal(0.03f, lMax, 3);
            Assert.Equal(-0.03f, lMin, 3);

            Osciliator lOther = new Osciliator(lData);
            lOther.Update(10, null);
            Assert.Equal(0.02f, Angle(lOther), 4);
            lOther.Update(-10, null);
            Assert.Equal(0, Angle(lOther), 4);
        }

        static float Angle(Osciliator aSwing)
        {
            Matrix lTurn = aSwing.GetMatrix();
            return (float)System.Math.Atan2(lTurn.M13, lTurn.M11) * -1;
        }
    }
}
