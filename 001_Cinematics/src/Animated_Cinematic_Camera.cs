using Common.Animation;
using Microsoft.Xna.Framework;
using Nemesis3D;

namespace Cinematics
{
    public class AnimatedCamera
    {
        private float myElapsedTime;
        private CameraInstance myCameraInstance;
        private TransformationNode myAnimation;

        public AnimatedCamera(TransformationNode aAnimation, CameraInstance aCameraInstance)
        {
            myAnimation = aAnimation;
            myElapsedTime = 0.0f;
            myCameraInstance = aCameraInstance;
        }

        public void Reset()
        {
            myElapsedTime = 0.0f;
        }

        /// <returns>True when cinematic is done</returns>
        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;
            // The animation gives the camera's placement; its inverse is what gets set on the
            // camera instance.
            myCameraInstance.SetTransformation(Matrix.Invert(myAnimation.GetTransformation(myElapsedTime)));

            // The pose is applied before this check, so the last update still positions the camera
            // at or past the end.
            if (myElapsedTime >= myAnimation.myDuration.TotalSeconds)
                return true;

            return false;
        }
    }
}
