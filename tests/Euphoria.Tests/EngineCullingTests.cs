using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using Nemesis3D.Enviromental;
using Xunit;

namespace Euphoria.Tests
{
    /// <summary>
    /// Culling maths: frustums, fixed-point frustums, bounding volumes, and the quad trees for
    /// instances and lights.
    /// </summary>
    public class EngineCullingTests
    {
        // A camera at the origin looking down -Z, 90 degrees wide, seeing from 1 to 100 units.
        private static CameraInstance CreateCamera()
        {
            Matrix lProjection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver2, 1.0f, 1.0f, 100.0f);
            CameraInstance lCamera = new CameraInstance(null, new Viewport(0, 0, 64, 64), lProjection);
            lCamera.Update(0.0f);
            return lCamera;
        }

        // Only the bounding sphere of an instance takes part in the quad tree.
        private static Instance CreateInstanceAt(Vector3 aPosition, float aRadius)
        {
            // No constructor runs, so every field but myCurrentSphere keeps its default value.
            Instance lInstance = (Instance)RuntimeHelpers.GetUninitializedObject(typeof(Instance));
            lInstance.myCurrentSphere = new BoundingSphere(aPosition, aRadius);
            return lInstance;
        }

        private static LightInstance CreateLightAt(Vector3 aPosition, float aFallOffDistance)
        {
            Light lLight = new Light();
            lLight.myFallOffDistance = aFallOffDistance;
            return new LightInstance(lLight, Matrix.CreateTranslation(aPosition));
        }

        /// <summary>
        /// At depth 50 the 90 degree frustum reaches x = ±50. The sphere at x = 60 is 10/√2 ≈ 7.07
        /// outside that side, more than its radius 5, while the one at x = 50 sits on the side
        /// plane and the one at z = -100 sits on the far plane.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, -50f, 1f, ContainmentType.Contains)]
        [InlineData(0f, 0f, 50f, 1f, ContainmentType.Disjoint)]
        [InlineData(60f, 0f, -50f, 5f, ContainmentType.Disjoint)]
        [InlineData(50f, 0f, -50f, 2f, ContainmentType.Intersects)]
        [InlineData(0f, 0f, -100f, 5f, ContainmentType.Intersects)]
        public void FrustumAndFixedPointFrustumSortSpheres(float aX, float aY, float aZ, float aRadius, ContainmentType aExpected)
        {
            CameraInstance lCamera = CreateCamera();
            BoundingSphere lSphere = new BoundingSphere(new Vector3(aX, aY, aZ), aRadius);

            Assert.Equal(aExpected, lCamera.myFrustrum.Contains(lSphere));
            Assert.Equal(aExpected != ContainmentType.Disjoint, lCamera.myFrustrum.Intersects(lSphere));
            // The fixed-point frustum has to sort every sphere exactly as the float one does.
            Assert.Equal(aExpected, lCamera.myFixedFrustrum.Contains(new FixedPointBoundingSphere(lSphere)));
            Assert.Equal(aExpected != ContainmentType.Disjoint, lCamera.myFixedFrustrum.Intersects(lSphere));
        }

        /// <summary>
        /// The last box spans z -110 to -90 and so straddles the far plane at 100.
        /// </summary>
        [Theory]
        [InlineData(-1f, -1f, -20f, 1f, 1f, -10f, ContainmentType.Contains)]
        [InlineData(-1f, -1f, 10f, 1f, 1f, 20f, ContainmentType.Disjoint)]
        [InlineData(-1f, -1f, -110f, 1f, 1f, -90f, ContainmentType.Intersects)]
        public void FrustumAndBoundingVolumeSortBoxes(float aMinX, float aMinY, float aMinZ, float aMaxX, float aMaxY, float aMaxZ, ContainmentType aExpected)
        {
            Frustum lFrustum = CreateCamera().myFrustrum;
            BoundingVolume lVolume = new BoundingVolume();
            // A volume made from the frustum's planes must sort boxes exactly as the frustum does.
            lVolume.AddSomePlanes(lFrustum);
            BoundingBox lBox = new BoundingBox(new Vector3(aMinX, aMinY, aMinZ), new Vector3(aMaxX, aMaxY, aMaxZ));

            Assert.Equal(aExpected, lFrustum.Contains(ref lBox));
            Assert.Equal(aExpected != ContainmentType.Disjoint, lFrustum._Intersects(lBox));
            Assert.Equal(aExpected, lVolume.Contains(ref lBox));
            Assert.Equal(aExpected != ContainmentType.Disjoint, lVolume.Intersects(lBox));
        }

        [Theory]
        [InlineData(0f, 0f, -50f, 1f, ContainmentType.Contains)]
        [InlineData(0f, 0f, 50f, 1f, ContainmentType.Disjoint)]
        [InlineData(0f, 0f, -1f, 0.5f, ContainmentType.Intersects)]
        public void BoundingVolumeSortsSpheres(float aX, float aY, float aZ, float aRadius, ContainmentType aExpected)
        {
            BoundingVolume lVolume = new BoundingVolume();
            lVolume.AddSomePlanes(CreateCamera().myFrustrum);
            BoundingSphere lSphere = new BoundingSphere(new Vector3(aX, aY, aZ), aRadius);

            Assert.Equal(aExpected, lVolume.Contains(lSphere));
            Assert.Equal(aExpected != ContainmentType.Disjoint, lVolume.Intersects(lSphere));
        }

        [Fact]
        public void BoundingVolumeClipsAPolygonToTheSidesOfTheFrustum()
        {
            BoundingVolume lVolume = new BoundingVolume();
            lVolume.AddSomePlanes(CreateCamera().myFrustrum);
            // At depth 10 the frustum is 20 wide, so this 80-wide quad is cut down to the square
            // with corners at ±10.
            Vector3[] lQuad = { new Vector3(-40, -40, -10), new Vector3(40, -40, -10), new Vector3(40, 40, -10), new Vector3(-40, 40, -10) };
            List<Vector3> lClipped = new List<Vector3>();

            lVolume.Clip(ref lQuad, ref lClipped);

            Assert.Equal(4, lClipped.Count);
            foreach (Vector3 lPoint in lClipped)
            {
                Assert.Equal(10.0f, System.Math.Abs(lPoint.X), 3);
                Assert.Equal(10.0f, System.Math.Abs(lPoint.Y), 3);
            }
            // This quad runs from z 5 to z -5, passing through the near plane at z -1.
            Assert.True(lVolume.NearPlaneIntersects(new[] { new Vector3(-1, 0, 5), new Vector3(1, 0, 5), new Vector3(1, 0, -5), new Vector3(-1, 0, -5) }));
        }

        /// <summary>
        /// Rays from behind the camera only count when their length reaches the frustum (5 falls
        /// short, 20 does not). The x = 200 ray leaves the frustum's depth at z -100 while still
        /// outside it, and the x = -200 ray needs 400 units to cross it.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 10f, 0f, 0f, -1f, 5f, false)]
        [InlineData(0f, 0f, 10f, 0f, 0f, -1f, 20f, true)]
        [InlineData(0f, 0f, -50f, 1f, 0f, 0f, 1f, true)]
        [InlineData(0f, 0f, 10f, 0f, 0f, 1f, 500f, false)]
        [InlineData(200f, 0f, -50f, 0f, 0f, -1f, 100f, false)]
        [InlineData(-200f, 0f, -50f, 1f, 0f, 0f, 400f, true)]
        public void FrustumCutsRaysAtTheirLength(float aX, float aY, float aZ, float aDirX, float aDirY, float aDirZ, float aLength, bool aExpected)
        {
            Ray lRay = new Ray(new Vector3(aX, aY, aZ), new Vector3(aDirX, aDirY, aDirZ));

            Assert.Equal(aExpected, CreateCamera().myFrustrum.Intersects(lRay, aLength));
        }

        [Fact]
        public void FrustumFollowsTheMatrixItIsSetTo()
        {
            Frustum lFrustum = CreateCamera().myFrustrum;
            // Looking down +Z turns the camera around, so the old view direction must now be
            // culled.
            Matrix lTurnedAround = Matrix.CreateLookAt(Vector3.Zero, Vector3.Backward, Vector3.Up) * Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver2, 1.0f, 1.0f, 100.0f);
            Vector3[] lCorners = new Vector3[8];

            lFrustum.SetMatrix(ref lTurnedAround);
            lFrustum.GetCorners(lCorners);

            Assert.Equal(ContainmentType.Disjoint, lFrustum.Contains(new BoundingSphere(new Vector3(0, 0, -50), 1)));
            Assert.Equal(ContainmentType.Contains, lFrustum.Contains(new BoundingSphere(new Vector3(0, 0, 50), 1)));
            // Corners 4 to 7 are taken as the far corners: depth 100, and at 90 degrees ±100
            // across.
            for (int i = 4; i < 8; i++)
            {
                Assert.Equal(100.0f, lCorners[i].Z, 2);
                Assert.Equal(100.0f, System.Math.Abs(lCorners[i].X), 2);
            }
        }

        [Theory]
        [InlineData(5f, -40f, ContainmentType.Intersects)]
        [InlineData(5f, 40f, ContainmentType.Disjoint)]
        [InlineData(5f, -300f, ContainmentType.Disjoint)]
        public void QuadTreeNodesAreCulledByTheCamera(float aX, float aZ, ContainmentType aExpected)
        {
            // A 1000-wide tree with 4 levels has leaves 1000 / 2^4 = 62.5 wide.
            QuadTree lTree = new QuadTree(new Vector2(-500, -500), new Vector2(500, 500), 4);
            Instance lInstance = CreateInstanceAt(new Vector3(aX, 0, aZ), 1);

            lTree.AddInstance(new EnvInstance(lInstance, 0));

            Assert.Equal(62.5f, lInstance.myNode.myBoundingBox.Max.X - lInstance.myNode.myBoundingBox.Min.X);
            Assert.Equal(ContainmentType.Contains, lInstance.myNode.myBoundingBox.Contains(lInstance.myCurrentSphere));
            // The loose box of the leaf is tested, not the sphere. The leaf behind the camera and
            // the one past the far plane come out disjoint.
            Assert.Equal(aExpected, CreateCamera().myFrustrum.Contains(ref lInstance.myNode.myLooseBoundingBox));
        }

        [Theory]
        [InlineData(100f, 100f, 5f, 250f)]
        [InlineData(300f, 300f, 100f, 500f)]
        [InlineData(0f, 0f, 5f, 1000f)]
        public void LightQuadTreeKeepsEachLightInTheSmallestNodeAroundIt(float aX, float aZ, float aFallOffDistance, float aNodeWidth)
        {
            // Two levels give nodes 1000, 500 and 250 wide. The light at (100,100) fits a 250
            // leaf. The fall off of 100 around 300 reaches over the node edge at 250, so that
            // light is held a level up. The light at the origin straddles the centre lines and
            // stays in the root.
            LightQuadTree lTree = new LightQuadTree(new Vector2(-500, -500), new Vector2(500, 500), 2);
            LightInstance lLight = CreateLightAt(new Vector3(aX, 0, aZ), aFallOffDistance);

            lTree.AddLightInstance(lLight);
            LightQuadTreeNode lNode = lLight.myNode;

            Assert.Equal(aNodeWidth, lNode.myBoundingBox.Max.X - lNode.myBoundingBox.Min.X);
            Assert.Contains(lLight, lNode.myLights);
            Assert.NotEqual(ContainmentType.Disjoint, lNode.myBoundingBox.Contains(lLight.myCurrentSphere));

            // Removal has to clear both the light's link to its node and the node's list.
            lTree.RemoveLightInstance(lLight);

            Assert.Null(lLight.myNode);
            Assert.DoesNotContain(lLight, lNode.myLights);
        }

        /// <summary>
        /// 18 fraction bits: 1.0 → 2^18 = 262144 and 100.25 → 26214400 + 65536 = 26279936.
        /// </summary>
        [Theory]
        [InlineData(1.0f, 262144)]
        [InlineData(0.5f, 131072)]
        [InlineData(100.25f, 26279936)]
        public void FixedPointKeepsEighteenFractionBits(float aValue, int aExpected)
        {
            Vector3DFixed lFixed = new Vector3DFixed(new Vector3(aValue, 0, 0));
            FixedPointBoundingSphere lSphere = new FixedPointBoundingSphere(new BoundingSphere(new Vector3(0, aValue, 0), aValue));

            Assert.Equal(aExpected, lFixed.X);
            Assert.Equal(aExpected, lSphere.myRadius);
            // The pre-shifted copy keeps 9 fraction bits, rounded to nearest: (262144 + 256) >> 9
            // = 512.
            Assert.Equal((aExpected + 256) >> 9, lSphere.myPreShiftedPosition.Y);

            // Move places the sphere at the given point rather than offsetting it, so Y drops to 0
            // in the pre-shifted copy too.
            lSphere.Move(new Vector3(aValue, 0, 0));

            Assert.Equal(aExpected, lSphere.myPosition.X);
            Assert.Equal(0, lSphere.myPreShiftedPosition.Y);
        }
    }
}
