using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;
using Microsoft.Xna.Framework.Content;

namespace Nemesis3D
{
    /// <summary>
    /// Light settings shared by every LightInstance that references them. Instances read the
    /// fall-off, size and projection values when their matrix or position is set.
    /// </summary>
    public class Light
    {
        public Vector4 myColor;
        public Boolean myCastsShadowFlag;
        public LightType myLightType;
        public float myFallOffDistance;
        public Vector2 myLightSize;
        public Vector3 myOriginalDirection;
        public float myLength;
        public float myWidth;

        public float myFallOffAngleStart;
        public float myFallOffAngleEnd;
        public float myFallOffEndValue;

        public int myFallOffType;
        [ContentSerializer(SharedResource = true)]
        public Texture mySpotLightTexture;
        [ContentSerializer(SharedResource = true)]
        public TextureCube myPointLightTexture;
        public Matrix myProjectionClipMatrix;
        public float myIntensity;
        public float myFallOffConstant3;
        public float myScale = 1;

        public Matrix myLightTransformOffset;
        public Vector3 myLightPositionOffset;

        public LightAnimation myAnimation;
        /// <summary>
        /// Set the light data for a spotlight.
        /// 
        /// It is not possible to set all the different light properties using this function. Use the mentioned properties
        /// to modify the ones this function haven't touched.
        /// </summary>
        /// <param name="aLength">The radius that this lamp will shine for. This number represents in world-units. Make sure
        /// this number is a small number, the bigger this number the more effect on the terrain and models. Values such as
        /// 0.05f is good numbers.</param>
        /// <param name="aFallOfStartAngle">What should the start angle of the spotlight cone, there are values between 0-180. Remember
        /// that performance get effected negatively if you lower this value a lot.</param>
        public void SetSpotLightData(float aLength, float aFallOfStartAngle, float aFallOfEndAngle)
        {
            myLength = aLength;
            if (myLightType == LightType.SPOT_LIGHT)
            {
                // Only spot lights apply myScale to the fall-off distance. Other types use the raw
                // length.
                myFallOffDistance = myLength * myScale;
            }
            else
            {
                myFallOffDistance = myLength;
            }
            // Half-width of the cone's far end, tan(end/2) * length. For example, end 90 and
            // length 10 gives a width of 10.
            myWidth = (float)Math.Sin(MathHelper.ToRadians(aFallOfEndAngle / 2)) / (float)Math.Cos(MathHelper.ToRadians(aFallOfEndAngle / 2)) * myLength;
            // Stored as cosines, so a larger value means a narrower cone. For example, start 60
            // gives cos 30, about 0.866.
            myFallOffAngleStart = (float)Math.Cos(MathHelper.ToRadians(aFallOfStartAngle / 2));
            myFallOffAngleEnd = (float)Math.Cos(MathHelper.ToRadians(aFallOfEndAngle / 2));
            // Keeps the inner cone no wider than the outer cone. Start 120 with end 90 is clamped
            // to cos 45, about 0.707.
            myFallOffAngleStart = Math.Max(myFallOffAngleStart, myFallOffAngleEnd);
            myLightType = LightType.SPOT_LIGHT;
            myOriginalDirection = Vector3.Backward;

            //compute the projection matrix for the shadow
            Matrix clipspaceScaleOffset = new Matrix(
                0.5f, 0, 0, 0,
                0, -0.5f, 0, 0,
                0, 0, 1, 0,
                0.5f, 0.5f, 0, 1);

            // The perspective field of view must lie strictly between 0 and 180 degrees. Outside
            // that range the previous matrix is kept.
            if (aFallOfEndAngle > 0 && aFallOfEndAngle < 180)
            {
                // Maps a light-space point to shadow-map coordinates. clipspaceScaleOffset moves x
                // and y from [-1,1] to [0,1] and flips y.
                myProjectionClipMatrix = Matrix.CreatePerspectiveFieldOfView(
                    MathHelper.ToRadians(aFallOfEndAngle),
                    1.0f, 0.1f, myLength) * clipspaceScaleOffset;
            }

            if (myLightType == LightType.DIRECTIONAL_LIGHT)
            {
                myProjectionClipMatrix = Matrix.CreateOrthographic(myWidth * 2, myWidth * 2, 0, Math.Max(myLength, 0.2f)) * clipspaceScaleOffset;
            }
        }
        /// <summary>
        /// Initialise the instance
        /// </summary>
        public Light()
        {

            myCastsShadowFlag = false;
            // With the default fall-off distance, a point light's bounding sphere is effectively
            // unbounded until SetSpotLightData or another writer changes it.
            myFallOffDistance = 1e+27f;
            myLightType = LightType.POINT_LIGHT;
            myColor = new Vector4(1, 254.0f / 255.0f, 216.0f / 255.0f, 1);
            myOriginalDirection = Vector3.Forward;
            myLightSize = new Vector2(0.05f, 0.05f);
            myFallOffEndValue = 0.0f;
            myIntensity = 1.0f;
            myFallOffConstant3 = 1;
            myProjectionClipMatrix = Matrix.Identity;
            myLightTransformOffset = Matrix.Identity;
            myLightPositionOffset = Vector3.Zero;
            myLength = 0.0f;
            myWidth = 0.0f;

            myFallOffAngleStart = 0;
            myFallOffAngleEnd = 0;
            myFallOffType = 1;
            mySpotLightTexture = null;
            myPointLightTexture = null;
        }
    }
}
