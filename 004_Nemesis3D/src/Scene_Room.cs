/*
 * A room is an axis-aligned box holding the instances grouped by environment ID, the VPLs and the
 * portals assigned to it, plus a visited flag set during portal culling. GetWrapper finds or
 * appends the group for an environment ID.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class EnvironmentInstanceListWrapper
    {
        public int myEnviroment;
        public List<Instance> myInstances = new List<Instance>();

        public EnvironmentInstanceListWrapper(int aID)
        {
            myEnviroment = aID;
        }
    }

    public class SceneRoom
    {
        public int myRoomID;
        public List<EnvironmentInstanceListWrapper> myEnvironmentInstanceList = new List<EnvironmentInstanceListWrapper>();
        public List<VPL> myVPLS = new List<VPL>();
        public List<ScenePortal> myPortals = new List<ScenePortal>();
        public BoundingBox myExtents;
        public bool myHasBeenRendered;

        public RenderTargetCube myCubeMap;
        public RenderTargetCube myAmbientCubeMap;

        /// <summary>
        /// Linear search; a missing ID gets a new empty group appended, so an ID added only through
        /// here has one group.
        /// </summary>
        public EnvironmentInstanceListWrapper GetWrapper(int aEnviromentId)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                if (myEnvironmentInstanceList[i].myEnviroment == aEnviromentId)
                {
                    return myEnvironmentInstanceList[i];
                }
            }
            EnvironmentInstanceListWrapper lNewWrapper = new EnvironmentInstanceListWrapper(aEnviromentId);
            myEnvironmentInstanceList.Add(lNewWrapper);
            return lNewWrapper;
        }
    }
}
