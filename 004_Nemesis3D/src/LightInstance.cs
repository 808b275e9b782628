/*
 * Represents one placed light: it joins shared Light data with its own transform, bounding
 * spheres, shadow manager and optional animation playback. Setting myMatrix builds a render matrix
 * scaled to the light's volume, keeps an unscaled base matrix, recomputes the direction and the
 * light-space projection-clip matrix, and refreshes the shadow manager. Setting myPosition writes
 * the translation into both matrices and moves the spheres. Color, intensity and offsets come from
 * the animation's current keyframe when there is an animation, otherwise from the Light data.
 * Update passes time on to the animation, and Dispose releases the shadow manager.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class LightInstance : IDisposable
    {
        #region Fields

        private Vector3 internalPosition;
        /// <summary>
        /// Render matrix, scaled to the falloff sphere or spot volume, with the position as
        /// translation.
        /// </summary>
        private Matrix internalMatrix;
        /// <summary>
        /// Orientation and position without the volume scale. Its inverse times the light's
        /// projection-clip matrix gives myLightProjectionClipMatrix.
        /// </summary>
        public Matrix internalBaseMatrix;
        public Vector3 myDirection;
        public Light myLightData;
        public bool myCastsShadowFlag;
        public BoundingSphere myCurrentSphere;
        public FixedPointBoundingSphere myFixedBoundingSphere;
        public LightQuadTreeNode myNode;
        public LightAnimationInstance myAnimation;
        public Matrix myLightProjectionClipMatrix;
        /// <summary>
        /// Start time that ResetTime copies into the animation before resetting it.
        /// </summary>
        public float myAnimationStartTime;
        public bool myReversedAnimationFlag;
        public List<VPL> myVPLList = new List<VPL>();
        public Vector3 myPosition
        {
            get
            {
                return internalPosition;
            }
            // Reads myLightData, so the light data must be assigned before the position is set.
            set
            {
                internalPosition = value;
                internalMatrix.M41 = internalPosition.X;
                internalMatrix.M42 = internalPosition.Y;
                internalMatrix.M43 = internalPosition.Z;

                internalBaseMatrix.M41 = internalPosition.X;
                internalBaseMatrix.M42 = internalPosition.Y;
                internalBaseMatrix.M43 = internalPosition.Z;
                myCurrentSphere.Center = internalPosition;
                myFixedBoundingSphere.Move(internalPosition);
                myLightProjectionClipMatrix = Matrix.Invert(internalBaseMatrix) * myLightData.myProjectionClipMatrix;
            }
        }

        public Matrix myMatrix
        {
            get
            {
                return internalMatrix;
            }
            // Takes a transform in parent space. The translation of the value is ignored; the
            // position comes from internalPosition.
            set
            {
                bool hasChanged = true;

                // Only the axes are compared with the base matrix. If they match, the setter
                // returns early and skips the matrix rebuild and the shadow refresh, so a change
                // of position alone must go through myPosition.
                if (internalBaseMatrix.Forward == value.Forward &&
                    internalBaseMatrix.Right == value.Right &&
                    internalBaseMatrix.Up == value.Up)
                {
                    hasChanged = false;
                    return;
                }

                if (myLightData.myLightType == LightType.POINT_LIGHT)
                {
                    Vector3 trans, scale;
                    Quaternion rot;

                    value.Decompose(out scale, out rot, out trans);
                    // For a point light, the transform's decomposed scale is undone and a uniform
                    // scale of myFallOffDistance is applied. With a uniform scale of 2 and a
                    // falloff of 5, each axis ends up 5 long.
                    internalMatrix = (Matrix.CreateScale(myLightData.myFallOffDistance) * (value * Matrix.CreateScale(Vector3.One / scale)));
                }
                else if (myLightData.myLightType == LightType.SPOT_LIGHT)
                {
                    // A spot light volume is scaled by myWidth on X and Y and by myLength on Z
                    // before the transform is applied.
                    internalMatrix = Matrix.CreateScale(myLightData.myWidth, myLightData.myWidth,myLightData.myLength) * value;
                }
                else
                {
                    internalMatrix = value;
                }

                // The base matrix keeps the unscaled transform and then takes its translation from
                // internalPosition, the same as the render matrix.
                internalBaseMatrix = value;
                internalBaseMatrix.Translation = Vector3.Zero;

                internalMatrix.M41 = internalPosition.X;
                internalMatrix.M42 = internalPosition.Y;
                internalMatrix.M43 = internalPosition.Z;

                internalBaseMatrix.M41 = internalPosition.X;
                internalBaseMatrix.M42 = internalPosition.Y;
                internalBaseMatrix.M43 = internalPosition.Z;

                // TransformNormal ignores translation. The result is normalized because the
                // transform may carry scale.
                myDirection = Vector3.TransformNormal(myLightData.myOriginalDirection, value);
                myDirection.Normalize();

                myLightProjectionClipMatrix = Matrix.Invert(internalBaseMatrix) * myLightData.myProjectionClipMatrix;
                // Only shadow-casting spot and point lights have a shadow manager, so other lights
                // skip the refresh.
                if (myShadowManager != null)
                {
                    if (hasChanged)
                    {
                        myShadowManager.Update();
                    }
                }
            }
        }
        public Vector4 myTint = Color.White.ToVector4();

        public ShadowManager myShadowManager;

        #endregion

        private static bool first = true;

        public LightInstance(Light aLightData, Matrix aToParentSpaceTransform)
        {
            myCastsShadowFlag = aLightData.myCastsShadowFlag;
            if (aLightData.myLightType == LightType.POINT_LIGHT && first)
            {
                first = false;
            }
            // myLightData must be set before myMatrix and myPosition, because both setters read
            // it.
            myLightData = aLightData;
            myDirection = myLightData.myOriginalDirection;
            // myMatrix is set first and copies the still-zero internalPosition into its
            // translation; the next line then writes the real translation into both matrices.
            myMatrix = aToParentSpaceTransform;
            myPosition = aToParentSpaceTransform.Translation;
            myCurrentSphere.Radius = myLightData.myFallOffDistance;
            myFixedBoundingSphere = new FixedPointBoundingSphere(myCurrentSphere);
            myAnimationStartTime = 0.0f;

            // Spot lights get a ShadowManager and point lights a ShadowManagerDualParaboloid;
            // other light types get none, even when they cast shadows.
            if (myCastsShadowFlag)
            {
                if (myLightData.myLightType == LightType.SPOT_LIGHT)
                {
                    myShadowManager = new ShadowManager(this);
                }
                if (myLightData.myLightType == LightType.POINT_LIGHT)
                {
                    myShadowManager = new ShadowManagerDualParaboloid(this);
                }
            }
            
            // An animation instance is created only when the light data has at least one keyframe,
            // and it starts at time 0.
            if (aLightData.myAnimation != null && aLightData.myAnimation.myKeyFrames.Count > 0)
            {
                myAnimation = new LightAnimationInstance(myLightData.myAnimation, myAnimationStartTime);
            }
        }
        /// <summary>
        /// Rebinds this instance to new light data and a new transform. It turns shadow casting off
        /// and keeps the existing shadow manager and animation instance.
        /// </summary>
        public void UpdateLightInstance(Light aLightData, Matrix aToParentSpaceTransform)
        {

            myCastsShadowFlag = false;
            if (aLightData.myLightType == LightType.POINT_LIGHT && first)
            {
                first = false;
            }
            myLightData = aLightData;
            myDirection = myLightData.myOriginalDirection;
            myPosition = aToParentSpaceTransform.Translation;

            // Zeroing two axes of the base matrix makes the comparison in the myMatrix setter
            // fail, so the matrices are rebuilt even when the new transform has the same axes.
            internalBaseMatrix.Forward = Vector3.Zero;
            internalBaseMatrix.Left = Vector3.Zero;
            myMatrix = aToParentSpaceTransform;

            myCurrentSphere.Radius = myLightData.myFallOffDistance;
            myFixedBoundingSphere = new FixedPointBoundingSphere(myCurrentSphere);
            myAnimationStartTime = 0.0f;
        }

        public void Dispose()
        {
            if (myShadowManager != null)
                myShadowManager.Dispose();
            myShadowManager = null;
        }

        /// <summary>
        /// Toggles the direction and copies it into the animation; the new direction takes effect
        /// at the next Update, which samples again.
        /// </summary>
        public void ReverseAniamtion()
        {
            myReversedAnimationFlag = !myReversedAnimationFlag;
            if (myAnimation != null)
            {
                myAnimation.myReversedAnimationFlag = myReversedAnimationFlag;
            }
        }
        public void Update(float aElapsedTime)
        {
            if (myAnimation != null)
            {
                myAnimation.Update(aElapsedTime);
            }
        }
        

        /// <summary>
        /// The color is multiplied by myTint component by component. For example, (1, 0.5, 0, 1)
        /// times (0.5, 1, 1, 1) gives (0.5, 0.5, 0, 1).
        /// </summary>
        public Vector4 GetColor()
        {
            if (myAnimation != null)
            {
                return (myAnimation.GetColor() * myTint);
            }
            else
            {
                return (myLightData.myColor * myTint);
            }
        }

        /// <summary>
        /// Intensity, position offset and rotation offset are not tinted; they come straight from
        /// the keyframe or the light data.
        /// </summary>
        public float GetIntensity()
        {
            if (myAnimation != null)
            {
                return myAnimation.GetIntensity();
            }
            else
            {
                return myLightData.myIntensity;
            }
        }

        public Vector3 GetLightoffsetPosition()
        {
            if (myAnimation != null)
            {
                return myAnimation.GetLightPositionOffset();
            }
            else
            {
                return myLightData.myLightPositionOffset;
            }
        }

        public Matrix GetLightoffsetRotation()
        {
            if (myAnimation != null)
            {
                return myAnimation.GetLightOrientationOffset();
            }
            else
            {
                return myLightData.myLightTransformOffset;
            }
        }

        public void ResetTime()
        {
            if (myAnimation != null)
            {
                // myStartTime is set first because LightAnimationInstance.ResetTime reads it.
                myAnimation.myStartTime = myAnimationStartTime;
                myAnimation.ResetTime();
            }
        }

        public void PlayAnimation()
        {
            if (myAnimation != null)
            {
                myAnimation.PlayAnimation();
            }
        }
        public void PlayAnimation(float aStartTime, bool aIsReversedFlag)
        {
            if (myAnimation != null)
            {
                myAnimation.PlayAnimation(aStartTime, aIsReversedFlag);
            }
        }
    }
}
