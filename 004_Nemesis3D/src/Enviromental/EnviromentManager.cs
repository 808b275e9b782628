/*
 * Keeps one Enviroment per portal room, the combined bounds of all rooms and seven 3D grid
 * textures, and finds which environment a box, sphere or position falls in. InitEnviroments
 * rebuilds all of this from a PortalDataSet. It clears the old environments, grows the bounds over
 * every room, creates one environment per room in room order, and uploads the grid slices. The
 * lookups return indices into myEnviroments, so that order is what an EnvInstance stores.
 * BuildEnviroments bakes probes through CubeMapBuilder unless maps already exist.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Nemesis3DCommon;
using Microsoft.Xna.Framework;
using Common;

namespace Nemesis3D.Enviromental
{
    public class EnviromentManager
    {
        
        public List<Enviroment> myEnviroments = new List<Enviroment>();


        /// <summary>
        /// The bounds start inverted so that the first room's box replaces them through Vector3.Min
        /// and Vector3.Max.
        /// </summary>
        public Vector3 myLowerBounds = new Vector3(10000.0f, 10000.0f, 10000.0f);
        public Vector3 myHigherBounds = new Vector3(-10000.0f, -10000.0f, -10000.0f);

        public byte[,] myGridBuffer;
        
        public Texture3D[] mySHGridArray = new Texture3D[7];

        /// <summary>
        /// These place the grid: its origin is the lower bound, its size is the extent of the
        /// bounds, and its resolution is the data set's grid size.
        /// </summary>
        public Vector3 mySHBase = Vector3.Zero;
        public Vector3 mySHScale = Vector3.Zero;
        public Vector3 mySHRes = Vector3.Zero;
       
        public void InitEnviroment()
        {
        }

        /// <summary>
        /// Disposes each environment before dropping it and resets the bounds, so a later
        /// InitEnviroments starts from empty.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i<myEnviroments.Count;++i)
            {
                myEnviroments[i].Dispose();
            }
            myEnviroments.Clear();
            myLowerBounds = new Vector3(10000.0f, 10000.0f, 10000.0f);
            myHigherBounds = new Vector3(-10000.0f, -10000.0f, -10000.0f);
        }

        public void InitEnviroments(PortalDataSet aPortalDataSet)
        {
            Clear();

            for(int i = 0; i < aPortalDataSet.myRooms.Count;++i)
            {
                myLowerBounds = Vector3.Min(myLowerBounds, aPortalDataSet.myRooms[i].myRoomConstraints.Min);
                myHigherBounds = Vector3.Max(myHigherBounds, aPortalDataSet.myRooms[i].myRoomConstraints.Max);
            }

            for (int i = 0; i < aPortalDataSet.myRooms.Count; ++i)
            {
                // Cube textures are registered only for rooms that have an ambient cube, but an
                // environment is still created for every room.
                if(aPortalDataSet.myRooms[i].myAmbCube != null)
                {
                    Root.Instance.AddCubeTexture(aPortalDataSet.myRooms[i].myAmbCube);
                    Root.Instance.AddCubeTexture(aPortalDataSet.myRooms[i].myWorldCube);
                }
                Enviroment lTempEnviroment = new Enviroment(aPortalDataSet.myRooms[i].myAmbCube, aPortalDataSet.myRooms[i].myWorldCube, Core.Instance.myContent.Load<TextureCube>("Textures\\SKyBox"), aPortalDataSet.myRooms[i].myRoomConstraints, aPortalDataSet.myRooms[i].myExtendedRoomConstraints);
                myEnviroments.Add(lTempEnviroment);
            }
            Root.Instance.AddCubeTexture(Core.Instance.myContent.Load<TextureCube>("Textures\\SKyBox"));

            Vector3 lMinimum = Core.Instance.myCurrentScene.myEnviroments.myLowerBounds;
            Vector3 lMaximum = Core.Instance.myCurrentScene.myEnviroments.myHigherBounds;
            mySHBase = lMinimum;
            mySHScale = lMaximum - lMinimum;
            mySHRes = aPortalDataSet.myGridSize;
            // Bytes per slice, at one four-byte Color texel per cell. For a 4x2x2 grid this is 64,
            // so slice i reads bytes i*64 to i*64+63 of myGridBuffer, stored back to back. A size
            // of zero or less skips the upload and leaves any earlier textures in place.
            int lGriSize = (int)aPortalDataSet.myGridSize.X * (int)aPortalDataSet.myGridSize.Y * (int)aPortalDataSet.myGridSize.Z * 4;
            if (lGriSize > 0)
            {
                for (int i = 0; i < 7; ++i)
                {
                    Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[i] = new Texture3D(Core.Instance.myDevice, (int)aPortalDataSet.myGridSize.X, (int)aPortalDataSet.myGridSize.Y, (int)aPortalDataSet.myGridSize.Z, false, SurfaceFormat.Color);
                    byte[] lTempData = new byte[(int)aPortalDataSet.myGridSize.X * (int)aPortalDataSet.myGridSize.Y * (int)aPortalDataSet.myGridSize.Z * 4];

                    for (int j = 0; j < lGriSize; ++j)
                    {
                        lTempData[j] = (aPortalDataSet.myGridBuffer[i * lGriSize + j]);
                    }
                    Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[i].SetData<byte>(lTempData);
                }
            }

        }

        public bool Intersects(Vector3 aPos, Vector3 aExtent)
        {
            BoundingBox lBox = new BoundingBox(aPos - aExtent, aPos + aExtent);
            for (int i = 0; i < myEnviroments.Count; ++i)
            {
                if (myEnviroments[i].Intersects(lBox))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports the index of the first environment hit, or -1 when none is hit.
        /// </summary>
        public bool Intersects(Vector3 aPos, Vector3 aExtent, out int aEnvironment)
        {
            BoundingBox lBox = new BoundingBox(aPos - aExtent, aPos + aExtent);
            aEnvironment = -1;
            for (int i = 0; i < myEnviroments.Count; ++i)
            {
                if (myEnviroments[i].Intersects(lBox))
                {
                    aEnvironment = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves every input instance to the output, emptying the input list. Each pass tests a
        /// sphere around each instance's current center, with radius 0 at first and 0.4 more after
        /// each pass. An instance 1.0 away from every room matches on the fourth pass, at radius
        /// 1.2.
        /// </summary>
        public void AssignEnviroments(List<Instance> someInputInstances,out List<EnvInstance> someOutPutInstances)
        {
            someOutPutInstances = new List<EnvInstance>();

            float lCheckRadius = 0.0f;

            while(someInputInstances.Count>0)
            {
                // Walking backwards lets RemoveAt(i) drop a match without shifting the instances
                // not yet visited.
                for (int i = someInputInstances.Count - 1; i >= 0; --i)
                {
                    BoundingSphere lSphere = new BoundingSphere(someInputInstances[i].myCurrentSphere.Center, lCheckRadius);
                    for (int j = 0; j < myEnviroments.Count; ++j)
                    {
                        if (myEnviroments[j].Intersects(lSphere))
                        {
                            someOutPutInstances.Add(new EnvInstance(someInputInstances[i], j));
                            someInputInstances.RemoveAt(i);
                            break;
                        }
                    }
                }
                lCheckRadius += 0.4f;
            }
            
        }

        /// <summary>
        /// Starts from the center of the instance's current box. The step itself grows by 0.1, so
        /// the tested radii run 0, 0.1, 0.3, 0.6, 1.0, and at each radius the lowest index hit is
        /// returned.
        /// </summary>
        public int GetEnv(Instance aInstances)
        {
            float lCheckRadius = 0.0f;
            Vector3 lCenter = (aInstances.myCurrentBox.Min + aInstances.myCurrentBox.Max) / 2.0f;
            BoundingSphere lSphere = new BoundingSphere(lCenter, lCheckRadius);

            // With a single environment the answer is 0 and no test is made.
            if (myEnviroments.Count == 1)
            {
                return 0;
            }

            float lStepSize = 0.1f;
            while (true)
            {
                lSphere.Radius = lCheckRadius;
                for (int j = 0; j < myEnviroments.Count; ++j)
                {
                    if (myEnviroments[j].Intersects(lSphere))
                    {
                        return j;
                    }
                }
                lCheckRadius += lStepSize;
                lStepSize += 0.1f;
            }
        }

        /// <summary>
        /// Uses a fixed 0.4 step, testing radii 0, 0.4, 0.8 and so on; the lowest index hit at a
        /// radius wins.
        /// </summary>
        public int GetEnv(Vector3 aPosition)
        {
            float lCheckRadius = 0.0f;

            BoundingSphere lSphere = new BoundingSphere(aPosition, lCheckRadius);
           
           
            while (true)
            {
                lSphere.Radius = lCheckRadius;
                for (int j = 0; j < myEnviroments.Count; ++j)
                {
                    if (myEnviroments[j].Intersects(lSphere))
                    {
                        return j;
                    }
                }
                lCheckRadius += 0.4f;
            }
        }

        /// <summary>
        /// Indexes environment 0 and box 0, so it expects at least one of each. Baking is skipped
        /// when that box already has an ambient map and isForced is false.
        /// </summary>
        public void BuildEnviroments(bool isForced, string aLevelName,int aBounceCount =3,float aStepSize =2.0f,int aBakeSize=32, float aBounceStrength = 3.14f, float aGiStrength = 3.14f)
        {
            if (myEnviroments[0].myBoxes[0].myAmbientEnviromentalMap != null && !isForced)
            {
                Core.Instance.myUsingGiFlag = false;
                return;
            }
            // myUsingGiFlag is true only while the probes are generated; both paths leave it
            // false.
            Core.Instance.myUsingGiFlag = true;
            CubeMapBuilder lEnviromentalCubeMapBuilder = new CubeMapBuilder();
            lEnviromentalCubeMapBuilder.GenerateProbes(Core.Instance.myLogicRenderer.myScene, aBounceCount, aStepSize, aBakeSize, aBounceStrength, aGiStrength);
            lEnviromentalCubeMapBuilder = null;

            // Restores the back buffer as the render target after the bake.
            Core.Instance.myDevice.SetRenderTarget(null);
            Core.Instance.myUsingGiFlag = false;
        }
    }
}
