using Common.Animation;
using Microsoft.Xna.Framework;
using Nemesis3D;

namespace Cinematics
{
    public class AnimatedFOV
    {
        private float myElapsedTime;
        private CameraInstance myCamera;
        private AnimationCurve myAnimation;

        public AnimatedFOV(AnimationCurve aAnimation, CameraInstance aCamera)
        {
            myCamera = aCamera;
            myAnimation = aAnimation;
            myElapsedTime = 0.0f;
        }

        public void Reset()
        {
            myElapsedTime = 0.0f;
            // Rewinding puts the projection back to the camera's own vertical FOV, undoing any
            // animated value.
            myCamera.myProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(myCamera.myCamera.myYFov), myCamera.myCamera.myAspectRatio, myCamera.myCamera.myZNear, myCamera.myCamera.myZFar);
        }

        /// <returns>True when cinematic is done</returns>
        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;

            // The curve value is divided by the aspect ratio before it is used as the vertical
            // FOV. For example, 96 at aspect 1.6 gives 60 degrees.
            float fov = myAnimation.GetValueForTime(myElapsedTime) / myCamera.myCamera.myAspectRatio;

            myCamera.myProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(fov), myCamera.myCamera.myAspectRatio, myCamera.myCamera.myZNear, myCamera.myCamera.myZFar);

            if (myElapsedTime >= myAnimation.myDuration)
                return true;

            return false;
        }
    }
}
