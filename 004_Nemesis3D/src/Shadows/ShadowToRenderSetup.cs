/*
 * Derives per-light shadow matrices and frustums. Update picks a projection from the light type:
 * perspective for spot lights, an orthographic box for point lights, identity otherwise. It
 * inverts the light's base matrix to reach light space and chains that with the projection and a
 * texture-space bias. It also rebuilds world- and local-space frustums and four corner rays.
 * UpdateHemiSphere is a translation-only setup around the light's position.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Common;

namespace Nemesis3D.Shadows
{
    public class ShadowToRenderSetup
    {
        /// <summary>
        /// Row-vector bias that maps clip x and y in -1..1 to texture coordinates 0..1 with y
        /// flipped. For example, x = -1, y = 1, w = 1 gives (0, 0).
        /// </summary>
        Matrix myShadowScaleMatrix = new Matrix(0.5f, 0.0f, 0.0f, 0.0f,
                                                0.0f, -0.5f, 0.0f, 0.0f,
                                                0.0f, 0.0f, 1.0f, 0.0f, 
                                                0.5f, 0.5f, 0.0f, 1.0f);
        public LightInstance myLight;
        public Matrix myToShadowSpace;
        public Matrix myShadowSpaceProjection;
        public Matrix myFrustrumShadowSpaceProjection;
        public Matrix myToShadowSpaceViewProjection;
        public Matrix myToShadowSpaceViewProjectionScale;
        public FixedPointFrustrum myFixedLightFrustrumInWorldSpace;
        public Common.BoundingHemiSphere myHemiSphere;

        public Frustum myLightFrustumInLocalSpace;
        public Frustum myLightFrustrumInWorldSpace = new Frustum(Matrix.Identity);

        public string myRenderTechnique = "ShadowDepth";
        public string myInstancedRenderTechnique = "ShadowDepthInstanced";
        public List<Ray> myRays = new List<Ray>();

        /// <summary>
        /// Scratch storage reused by Update for corner extraction.
        /// </summary>
        Vector3[] corners = new Vector3[8];
        Frustum tempProjection = new Frustum(Matrix.Identity);

        public ShadowToRenderSetup()
        {
            myFixedLightFrustrumInWorldSpace = new FixedPointFrustrum(myLightFrustrumInWorldSpace);
        }

        public void UpdateHemiSphere(LightInstance aLight, bool aIsReversedFlag)
        {
            myLight = aLight;
            myHemiSphere.mySphere.Center = myLight.myPosition;
            myHemiSphere.mySphere.Radius = myLight.myLightData.myFallOffDistance;
            // Transforming by identity leaves Vector3.Forward, (0, 0, -1), so the normal is fixed.
            // Only aIsReversedFlag changes it, to (0, 0, 1); the light's orientation plays no
            // part.
            myHemiSphere.myNormal = Vector3.TransformNormal(Vector3.Forward, Matrix.Identity);
            if (aIsReversedFlag == true)
            {
                myHemiSphere.myNormal = -myHemiSphere.myNormal;
            }
            
            myShadowSpaceProjection = Matrix.Identity;
            // The inverse translation moves the light's position to the origin. With an identity
            // projection, the view-projection is that translation alone, followed by the bias.
            myToShadowSpace = Matrix.Invert(Matrix.CreateTranslation(myLight.myPosition));
            myToShadowSpaceViewProjection = myToShadowSpace * myShadowSpaceProjection;
            myToShadowSpaceViewProjectionScale = myToShadowSpaceViewProjection * myShadowScaleMatrix;
        }



        public void Update(LightInstance aLight)
        {
            myLight = aLight;
            if (myLight.myLightData.myLightType == Nemesis3DCommon.LightType.SPOT_LIGHT)
            {
                // myFallOffAngleEnd is used as a cosine: 0.5 gives acos 60 degrees, so a
                // 120-degree field of view with square aspect, near 0.1 and far myLength. XNA
                // rejects a field of view of pi or more, so values at or below zero fail, as does
                // a myLength not above 0.1.
                myShadowSpaceProjection = Matrix.CreatePerspectiveFieldOfView((float)Math.Acos(myLight.myLightData.myFallOffAngleEnd) * 2, 1.0f, 0.1f, myLight.myLightData.myLength);
                myFrustrumShadowSpaceProjection = Matrix.CreatePerspectiveFieldOfView((float)Math.Acos(myLight.myLightData.myFallOffAngleEnd) * 2, 1.0f, 0.1f, myLight.myLightData.myLength);
            }
            else if (myLight.myLightData.myLightType == Nemesis3DCommon.LightType.POINT_LIGHT)
            {
                // Point lights use a square box twice myWidth across, reaching from 0 to myLength
                // along the view direction.
                myShadowSpaceProjection = Matrix.CreateOrthographic(myLight.myLightData.myWidth * 2, myLight.myLightData.myWidth * 2, 0.0f, myLight.myLightData.myLength);
                myFrustrumShadowSpaceProjection = Matrix.CreateOrthographic(myLight.myLightData.myWidth * 2, myLight.myLightData.myWidth * 2, 0.0f, myLight.myLightData.myLength);
            }
            else
            {
                myShadowSpaceProjection = Matrix.Identity;
                myFrustrumShadowSpaceProjection = Matrix.Identity;
            }
            // Inverting the light's world matrix gives the transform from world into light space.
            myToShadowSpace = Matrix.Invert(myLight.internalBaseMatrix);
            myToShadowSpaceViewProjection = myToShadowSpace * myShadowSpaceProjection;
            myToShadowSpaceViewProjectionScale = myToShadowSpaceViewProjection * myShadowScaleMatrix;
            // The frustum is built from the projection alone, so the rays start at the light-space
            // origin and pass through its corners 4 to 7.
            tempProjection.SetMatrix(ref myShadowSpaceProjection);
            tempProjection.GetCorners(corners);
            myRays.Clear();
            for (int i = 0; i < 4; ++i)
            {
                myRays.Add(new Ray(Vector3.Zero, Vector3.Normalize(corners[i + 4])));
            }
            if (myLight.myLightData.myLightType == Nemesis3DCommon.LightType.SPOT_LIGHT)
            {
                // View times projection makes the extracted frustum world-space. The fixed-point
                // copy is recreated only if an earlier update for another light type set it to
                // null.
                myLightFrustrumInWorldSpace.SetFrustum(myToShadowSpace * myFrustrumShadowSpaceProjection);
                if (myFixedLightFrustrumInWorldSpace == null)
                {
                    myFixedLightFrustrumInWorldSpace = new FixedPointFrustrum(myLightFrustrumInWorldSpace);
                }
                else
                {
                    myFixedLightFrustrumInWorldSpace.Set(myLightFrustrumInWorldSpace);
                }
            }
            else if (myLight.myLightData.myLightType == Nemesis3DCommon.LightType.POINT_LIGHT)
            {
                myLightFrustrumInWorldSpace.SetFrustum(myToShadowSpace * myFrustrumShadowSpaceProjection);
                if (myFixedLightFrustrumInWorldSpace == null)
                {
                    myFixedLightFrustrumInWorldSpace = new FixedPointFrustrum(myLightFrustrumInWorldSpace);
                }
                else
                {
                    myFixedLightFrustrumInWorldSpace.Set(myLightFrustrumInWorldSpace);
                }
            }
            else
            {
                myLightFrustrumInWorldSpace = null;
                myFixedLightFrustrumInWorldSpace = null;
            }
            // Built from the projection alone, so for light types other than spot and point it
            // comes from identity.
            myLightFrustumInLocalSpace = new Frustum();
            myLightFrustumInLocalSpace.SetFrustum(myFrustrumShadowSpaceProjection);
        }
    }
}
