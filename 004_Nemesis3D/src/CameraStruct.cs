/*
 * Bundles one camera's position, view, view-to-world, projection and previous-frame matrices, far
 * plane and frustum into a value type that render helpers receive in Setup; it is built either
 * from raw matrices or from a CameraInstance.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct CameraStruct
    {
        public Vector3 myPosition;
        public Matrix myToViewSpaceTransform;
        public Matrix myViewToWorldTransform;
        public Matrix myToProjectionTransformSpace;
        public Matrix myLastFrameToProjectionTransformSpace;
        public Matrix myLastFrameToViewTransform;
        public float myFarPlane;
        public Frustum myFrustum;

        /// <summary>
        /// Builds a camera from bare matrices: view-to-world and both previous-frame matrices start
        /// as identity and no frustum is attached.
        /// </summary>
        public CameraStruct(Matrix aViewMatrix, Matrix aProjectionMatrix, float aFarPlane, Vector3 aCameraPosition)
        {
            myPosition = aCameraPosition;
            myToViewSpaceTransform = aViewMatrix;
            myViewToWorldTransform = Matrix.Identity;
            myToProjectionTransformSpace = aProjectionMatrix;
            myLastFrameToProjectionTransformSpace = Matrix.Identity;
            myLastFrameToViewTransform = Matrix.Identity;
            myFarPlane = aFarPlane;
            myFrustum = null;
        }

        /// <summary>
        /// The instance's inverse orientation becomes the view matrix and its orientation the
        /// view-to-world matrix; the frustum reference is shared with the instance.
        /// </summary>
        public CameraStruct(CameraInstance aCamera)
        {
            myPosition = aCamera.myPosition;
            myToViewSpaceTransform = aCamera.myInverseOrientationMatrix;
            myViewToWorldTransform = aCamera.myOrientationMatrix;
            myToProjectionTransformSpace = aCamera.myProjectionMatrix;
            myLastFrameToProjectionTransformSpace = aCamera.myLastFrameProjectionMatrix;
            myLastFrameToViewTransform = aCamera.myLastFrameInverseOrientationMatrix;
            myFarPlane = aCamera.myCamera.myZFar;
            myFrustum = aCamera.myFrustrum;
        }
    }
}
