using System.Collections.Generic;
using Common;
using Microsoft.Xna.Framework;
using Common.Audio;

namespace Nemesis3D
{
    /// <summary>
    /// A helper class to hold extra geometric data and rules on an static modelnode. For Level Builder use.
    /// </summary>
    public class ModelNode_Wrapper
    {
        public ModelNode myModelNode;
        public Common.MeshData myStaticGetY;
        public Common.MeshData myCollisionMesh;
        public Common.MeshData myCameraCollisionMesh;
        public Matrix myInternalOrientation;
        public bool myIsGetYMesh;
        public bool myIsBlocker;
        public bool myIsLethal;
        public bool myUseConvex;
        public List<string> myObjectImages;
        public List<AudioComponent> myObjectSounds;

        /// <summary>
        /// The collision meshes, myIsBlocker, myUseConvex and both object lists keep their
        /// defaults, so the lists stay null until assigned.
        /// </summary>
        public ModelNode_Wrapper()
        {
            myModelNode = null;
            myStaticGetY = null;
            myInternalOrientation = Matrix.Identity;
            myIsGetYMesh = false;
            myIsLethal = false;
        }
    }
}
