/*
 * Holds projection and split-screen viewport settings for one view. The constructor reads the
 * aspect ratio from Core's back buffer, so the device must exist first. The field of view is
 * stored divided by the aspect ratio: at 16:9 (1.778), 90 becomes about 50.6. The factories give
 * the left camera 0.49 of the width from x = 0, and the right camera 0.5 from x = 0.51.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class Camera
    {

        public static Camera CreateLeftSideCamera()
        {
            Camera returnvalue = new Camera();
            returnvalue.myViewPortWidthScale = .49f;
            return returnvalue;
        }

        public static Camera CreateRightSideCamera()
        {
            Camera returnvalue = new Camera();
            returnvalue.myViewPortWidthScale = .5f;
            returnvalue.myViewPortXStartScale = .51f;
            return returnvalue;
        }

        public Camera()
        {
            myZNear = 0.25f;
            myZFar = 150;
            myAspectRatio = (float)Core.Instance.myDevice.PresentationParameters.BackBufferWidth / (float)Core.Instance.myDevice.PresentationParameters.BackBufferHeight;
            myYFov = 90.0f / myAspectRatio;
            myViewPortWidthScale = 1;
            myViewPortHeightScale = 1;
            myViewPortXStartScale = 0;
            myViewPortYStartScale = 0;
        }

        public float myYFov { get; set; }
        public float myZNear { get; set; }
        public float myZFar{ get; set; }
        public float myAspectRatio{ get; set; }
        public float myViewPortWidthScale { get; set; }
        public float myViewPortHeightScale { get; set; }
        public float myViewPortXStartScale { get; set; }
        public float myViewPortYStartScale{ get; set; }
        public float YFov
        {
            get
            {
                return myYFov;
            }
            set
            {
                // The YFov setter divides by the current aspect ratio, while setting myYFov
                // directly stores the value unchanged.
                myYFov = value / myAspectRatio;
            }
        }
    }
}
