// LevelMechanicsRulesTests: the rules that the level's moving parts rest on, frame by frame at the game's fixed
// 0.02 s: a platform area's bounds (where a platform turns back, warps to or stops), a shooter's linear timer and an
// oscillator's swing, forwards and backwards in time; a platform turning back, warping and stopping at its area's
// end; a moving ground object that reaches past the map's edge.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Common;
using EuphoriaGame;
using EuphoriaGame.GameObjects;
using Microsoft.Xna.Framework;
using Xunit;

namespace Euphoria.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another. Both classes here write the same
    /// static roots and script defaults, so running them in parallel would mix their state.
    /// </summary>
    [Collection("Script globals")]
    public class LevelMechanicsRulesTests
    {
        public LevelMechanicsRulesTests()
        {
            // xUnit builds a new class instance for each test, so every test starts from fresh
            // roots, no queued commands, an empty platform database and reset time.
            Common.Root.CreateInstance(null);
            EuphoriaGame.Root.CreateInstance(null, null, null);
            EuphoriaGame.Root.Instance.myCommandHandler.Clear();
            EuphoriaGame.Root.Instance.myPlatformHandler.LoadDatabase("", "", null);
            Common.Root.Instance.ResetTime();
        }

        /// <summary>
        /// GetField returns null if the private field is renamed, and Start then fails at GetValue
        /// rather than at this line.
        /// </summary>
        static readonly FieldInfo ourPlatforms = typeof(PlatformContainer).GetField("myPlatformInstances", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo ourPlatformList = typeof(PlatformContainer).GetField("myPlatformList", BindingFlags.NonPublic | BindingFlags.Instance);

        // As PlatformContainer.LoadDatabase sets a platform up and a script starts it, short of the engine's scene,
        // which only draws it.
        static PlatformInstance Start(PlatformData aData, Vector3 aPosition)
        {
            // GetUninitializedObject runs no constructor, so the mesh instance's fields are all
            // null or zero.
            GameObject_Entity lEntity = new GameObject_Entity("Platform") { myPosition = aPosition, myMeshDataInstance = (MeshDataInstance)RuntimeHelpers.GetUninitializedObject(typeof(MeshDataInstance)) };
            // The ID and event name follow the entity's name, and the container and the start
            // command look the platform up by that name.
            aData.myPlatformID = lEntity.myName;
            aData.myPlatformEventName = lEntity.myName;
            PlatformInstance lPlatform = (PlatformInstance)RuntimeHelpers.GetUninitializedObject(typeof(PlatformInstance));
            lPlatform.myPlatFormData = aData;
            lPlatform.myGameObject = lEntity;
            PlatformContainer lPlatforms = EuphoriaGame.Root.Instance.myPlatformHandler;
            ((Dictionary<string, PlatformInstance>)ourPlatforms.GetValue(lPlatforms)).Add(aData.myPlatformEventName, lPlatform);
            ((List<PlatformInstance>)ourPlatformList.GetValue(lPlatforms)).Add(lPlatform);
            // Started by its event name, after the platform is in both the container's dictionary
            // and its list.
            EuphoriaGame.Root.Instance.myCommandHandler.StartPlatformMovement(aData.myPlatformEventName);
            return lPlatform;
        }

        // One frame of LevelMode: the platforms give their forces, and the platform moves by their sum as
        // GameObject.ResolveInputs moves it.
        static void Play(PlatformInstance aPlatform, int aFrames)
        {
            float lFrameTime = Common.Root.Instance.myFrameTime;
            // The frame counter moves on after each update, so each frame runs at its own frame
            // number.
            for (int i = 0; i < aFrames; i++, Common.Root.Instance.myCurrentFrame++)
            {
                EuphoriaGame.Root.Instance.myPlatformHandler.Update(lFrameTime, true);
                GameObject_Entity lEntity = aPlatform.myGameObject;
                // A stopped platform gives no force, so it gets no move at all that frame.
                if (lEntity.myInputForces.Count > 0)
                {
                    Vector3 lVelocity = Vector3.Zero;
                    foreach (GameObjectInputForce lForce in lEntity.myInputForces)
                    {
                        lVelocity += lForce.myVelocity;
                    }
                    EuphoriaGame.Root.Instance.myCommandHandler.MoveGameObject(lEntity.myName, lVelocity, true, lFrameTime);
                    // Cleared so the next frame's sum holds only that frame's forces.
                    lEntity.myInputForces.Clear();
                }
            }
        }

        static PlatformData AlongX(bool aLooping, bool aWarping)
        {
            // The box is 3 m along X with no height or depth. A platform starting at x = 2 reaches
            // its end after 1 m, about 34 frames at 0.03 m a frame.
            PlatformData lData = Platform(new Box { MinX = 0, MinY = 0, MinZ = 0, MaxX = 3, MaxY = 0, MaxZ = 0 });
            lData.myDirection = 1;
            lData.myIsLoopingFlag = aLooping;
            lData.myIsWarpingFlag = aWarping;
            return lData;
        }

        static PlatformData Platform(params Box[] someBoxes)
        {
            PlatformArea lArea = new PlatformArea();
            lArea.myAreas.AddRange(someBoxes);
            // Bounds are put in order before the area is set. The first box below gives MinX 32
            // and MaxX 22, and its asserts hold only with X running from 22 to 32.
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
            // Y 0.3 and 5 do not count on a flat area, and Z -10 does not count for a move along
            // X.
            Assert.True(lPath.Inside(new Vector3(22, 0.3f, -22), lAlongX));
            Assert.True(lPath.Inside(new Vector3(31.9f, 5, -10), lAlongX));
            Assert.False(lPath.Inside(new Vector3(32.1f, 0, -22), lAlongX));
            // 21.9 lies past the low end, checked while moving towards it along -X.
            Assert.False(lPath.Inside(new Vector3(21.9f, 0, -22), -lAlongX));

            PlatformData lTwoBoxes = Platform(new Box { MinX = 0, MinY = 0, MinZ = 0, MaxX = 10, MaxY = 0, MaxZ = 2 },
                new Box { MinX = 8, MinY = 0, MinZ = 2, MaxX = 10, MaxY = 0, MaxZ = 12 });
            Assert.True(lTwoBoxes.Inside(new Vector3(9, 0, 11), Vector3.UnitZ));
            // (5, 11) lies in neither box: its X is short of the second box, and its Z is past the
            // first.
            Assert.False(lTwoBoxes.Inside(new Vector3(5, 0, 11), Vector3.UnitZ));
            Assert.Equal(0, lTwoBoxes.MinX());
            Assert.Equal(10, lTwoBoxes.MaxX());
            Assert.Equal(12, lTwoBoxes.MaxZ());

            PlatformData lLift = Platform(new Box { MinX = 0, MinY = 0, MinZ = 0, MaxX = 0, MaxY = 6, MaxZ = 0 });
            // A 6 m high box is not flat, so Y bounds it. X and Z of 3 are not checked for a move
            // along Y.
            Assert.True(lLift.Inside(new Vector3(3, 5.9f, 3), Vector3.UnitY));
            Assert.False(lLift.Inside(new Vector3(0, 6.1f, 0), Vector3.UnitY));
        }

        // A looping platform moves at its speed (direction 1: 1.5 m/s along X) to its area's end, turns back there
        // and goes on the other way, staying inside its area.
        [Fact]
        public void ALoopingPlatformTurnsBackAtItsAreasEnd()
        {
            PlatformInstance lPlatform = Start(AlongX(true, false), new Vector3(2, 0, 0));
            Play(lPlatform, 20);
            // 20 frames × 0.02 s × 1.5 m/s = 0.6 m, from 2 to 2.6.
            Assert.Equal(2.6f, lPlatform.myGameObject.myPosition.X, 3);
            float lFarthest = 0;
            for (int i = 0; i < 30; i++)
            {
                Play(lPlatform, 1);
                lFarthest = System.Math.Max(lFarthest, lPlatform.myGameObject.myPosition.X);
            }
            // Steps of 0.03 m can stop just short of the end at 3, hence the 0.05 m range.
            Assert.InRange(lFarthest, 2.95f, 3f);
            // About 14 frames reach the end and the other 16 bring it back about 0.48 m, to about
            // 2.52.
            Assert.True(lPlatform.myGameObject.myPosition.X < 2.6f);
            Assert.Equal(-1.5f, lPlatform.GetVelocity().X, 3);
            Assert.True(lPlatform.IsMoving());
        }

        // A warping platform goes back to the start of its path when it would leave its area, and moves on from there
        // the same way.
        [Fact]
        public void AWarpingPlatformGoesBackToTheStartOfItsPath()
        {
            PlatformInstance lPlatform = Start(AlongX(true, true), new Vector3(2.5f, 0, 0));
            float lLeast = 3;
            for (int i = 0; i < 25; i++)
            {
                Play(lPlatform, 1);
                lLeast = System.Math.Min(lLeast, lPlatform.myGameObject.myPosition.X);
            }
            // About 17 frames cover the 0.5 m to the end, then it warps to x = 0, the area's MinX.
            Assert.Equal(0, lLeast, 3);
            // The remaining frames carry it back past 0 in +X.
            Assert.True(lPlatform.myGameObject.myPosition.X > 0);
            Assert.Equal(1.5f, lPlatform.GetVelocity().X, 3);
        }

        // A platform that neither loops nor warps stops at its area's end and stays put there; one stopped by a
        // script stays put where it is.
        [Fact]
        public void AStoppedPlatformStaysPut()
        {
            PlatformInstance lEnd = Start(AlongX(false, false), new Vector3(2.5f, 0, 0));
            Play(lEnd, 20);
            Assert.False(lEnd.IsMoving());
            Assert.Equal(Vector3.Zero, lEnd.GetVelocity());
            float lStoppedAt = lEnd.myGameObject.myPosition.X;
            // 20 frames would carry it 0.6 m, past the end at 3, so it has stopped within one step
            // of it.
            Assert.InRange(lStoppedAt, 2.95f, 3f);
            Play(lEnd, 20);
            Assert.Equal(lStoppedAt, lEnd.myGameObject.myPosition.X);

            PlatformInstance lStopped = Start(AlongX(true, false), new Vector3(1, 0, 0));
            EuphoriaGame.Root.Instance.myCommandHandler.StopPlatformMovement(lStopped.myPlatFormData.myPlatformEventName);
            Play(lStopped, 20);
            // Stopped before any frame, so its position stays exactly where it started.
            Assert.Equal(new Vector3(1, 0, 0), lStopped.myGameObject.myPosition);
            Assert.False(lStopped.IsMoving());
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
            // Each Update(1) is one 0.02 s frame: 78 frames are 1.56 s, which passes 0.5, 1.0 and
            // 1.5.
            Assert.Equal(3, lFired);
            int lBack = 0;
            for (int i = 0; i < 52; i++)
            {
                lBack += lTimer.Update(-1) ? 1 : 0;
            }
            // 52 frames back bring it to 0.52 s, crossing 1.5 and 1.0 but not 0.5.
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
                // 0.1 × 0.02 = 0.002 rad a frame: 15 frames reach 0.03, 30 more reach -0.03, and
                // 15 more come back to 0.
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
            // 10 frames × 0.002 = 0.02 rad; the backward 10 frames undo it exactly.
            Assert.Equal(0.02f, Angle(lOther), 4);
            lOther.Update(-10, null);
            Assert.Equal(0, Angle(lOther), 4);
        }

        // A tracker turns its node about Y towards its target by its tracking speed's share of the way each frame,
        // up to the bounds of its angle on either side of the node's forward (+X).
        [Theory]
        [InlineData(20f, 20f)]
        [InlineData(90f, 30f)]
        [InlineData(-90f, -45f)]
        public void ATrackerTurnsTowardsItsTargetAtItsSpeedWithinItsBounds(float aTargetAngle, float aTurn)
        {
            TrackerData lData = new TrackerData
            {
                myNodeName = "gun",
                myTrackingSpeed = 5,
                myTrackAroundYFlag = true,
                myXDataTracking = new DataTrackingAxis(),
                myYDataTracking = new DataTrackingAxis { myMinAngle = -45, myMaxAngle = 30 }
            };
            float lTarget = MathHelper.ToRadians(aTargetAngle);
            GameObject_Entity lTurret = Turret(lData.myNodeName);
            // The avatar sits on the unit circle at the target angle from +X towards -Z, the same
            // sense in which Turn measures.
            GameObject_Entity lAvatar = new GameObject_Entity("Avatar") { myPosition = new Vector3((float)System.Math.Cos(lTarget), 0, -(float)System.Math.Sin(lTarget)) };
            Tracker lTracker = new Tracker(lData, lTurret);
            lTracker.SetTrackingObject(lAvatar);

            lTracker.Update(1, null);
            // A speed of 5 × 0.02 s takes a tenth of the way on the first frame. Targets of 90°
            // and -90° are held to the bounds 30° and -45°, so the first turns are 3° and -4.5°.
            Assert.Equal(aTurn * 0.1f, Turn(lTracker), 2);
            for (int i = 0; i < 200; i++)
            {
                lTracker.Update(1, null);
            }
            // After 201 frames, 0.9^201 of the way is left, which is within the 0.01° checked.
            Assert.Equal(aTurn, Turn(lTracker), 2);
        }

        [Fact]
        public void AGroundObjectReachingPastTheMapsEdgeIsAddedAndMovedInTheEdgeCells()
        {
            // The map's grid runs from -300 to 400 m: this sphere reaches past its corner at x = 400, z = -300.
            Map lMap = new Map();
            MeshDataInstance lGround = (MeshDataInstance)RuntimeHelpers.GetUninitializedObject(typeof(MeshDataInstance));
            lGround.mySphere = new BoundingSphere(new Vector3(390, 0, -290), 30);
            lGround.myOrientation = Matrix.Identity;

            lMap.AddGetY(lGround);
            // Assert.Single: the edge cell holds the object exactly once, after the add and again
            // after the move.
            Assert.Single(lMap.myMeshData.myGroundGrid[39, 0]);
            lGround.myOrientation = Matrix.CreateTranslation(0, 0, 5);
            lMap.MoveGetY(lGround, Vector3.Zero);
            Assert.Single(lMap.myMeshData.myGroundGrid[39, 0]);
        }

        // A turret as a level's object holds its model's instance, its node at the instance's own place.
        static GameObject_Entity Turret(string aNodeName)
        {
            // Created without constructors. The node's name matches the tracker's node name, and
            // the identity orientation leaves +X as forward.
            Nemesis3D.InstanceNode lNode = (Nemesis3D.InstanceNode)RuntimeHelpers.GetUninitializedObject(typeof(Nemesis3D.InstanceNode));
            lNode.myModelNode = new Nemesis3D.ModelNode { myName = aNodeName };
            Nemesis3D.Instance lInstance = (Nemesis3D.Instance)RuntimeHelpers.GetUninitializedObject(typeof(Nemesis3D.Instance));
            lInstance.myHierarachy = lNode;
            lInstance.myOrientation = Matrix.Identity;
            GameObject_Entity lTurret = new GameObject_Entity("Turret");
            lTurret.SetInstance(lInstance);
            return lTurret;
        }

        // The tracker's turn about Y from the node's forward, in degrees, counterclockwise seen from above.
        static float Turn(Tracker aTracker)
        {
            Matrix lTurn = aTracker.GetMatrix();
            float lAngle = (float)System.Math.Atan2(-lTurn.M13, lTurn.M11) - MathHelper.Pi;
            // WrapAngle keeps the result within -180° to 180°, so a turn of -45° reads as -45° and
            // not 315°.
            return MathHelper.ToDegrees(MathHelper.WrapAngle(lAngle + MathHelper.PiOver2));
        }

        static float Angle(Osciliator aSwing)
        {
            Matrix lTurn = aSwing.GetMatrix();
            // For Matrix.CreateRotationY(a), M11 is cos a and M13 is -sin a, so this gives a back.
            return (float)System.Math.Atan2(lTurn.M13, lTurn.M11) * -1;
        }
    }
}
