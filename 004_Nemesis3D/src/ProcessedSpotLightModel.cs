/*
 * Collects processed spot lights into draw buckets for one shared light mesh, in the same way as
 * point lights but adding direction, cone angles and a light projection clip matrix. SetLightMesh
 * caches the effect parameters and must run before they are read. AddSpotInstance builds a
 * spotLightStruct and files it under one of three routes, each split by fall-off type 0 to 2. The
 * routes are shadowed lights with their ShadowManager and texture, textured lights keyed by
 * texture, and plain lists. Clear empties every list while keeping the texture keys.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;
using Common;

namespace Nemesis3D
{
    public class ProcessedSpotLightModel
    {
        public Model_Mesh myLightMesh;
        public EffectParameter LightProjectionTexture;
        public EffectParameter CameraPosition;
        public EffectParameter ViewTransform;
        public EffectParameter ProjectionTransform;
        public EffectParameter FarPlane;
        public EffectParameter FromViewToLightProjectionClipTransform;
        public EffectParameter WorldTransform;

        public EffectParameter LightPosition;
        public EffectParameter LightFallOff;
        public EffectParameter LightColor;
        public EffectParameter LightDirection;
        public EffectParameter FallOffAngleStart;
        public EffectParameter FallOffAngleEnd;

        public EffectParameter LightFallOffEndFactor;
        public EffectParameter FallOffConstant3;

        public void SetLightMesh(Model_Mesh aLightMesh)
        {
            this.myLightMesh = aLightMesh;
            // Handles are cached once by shader name; the clip-transform, direction and cone-angle
            // handles have no point-light counterpart.
            LightProjectionTexture = aLightMesh.myEffect.Parameters["lightProjectionTexture"];
            CameraPosition = aLightMesh.myEffect.Parameters["CameraPosition"];
            ViewTransform = aLightMesh.myEffect.Parameters["ViewTransform"];
            ProjectionTransform = aLightMesh.myEffect.Parameters["ProjectionTransform"];
            FarPlane = aLightMesh.myEffect.Parameters["FarPlane"];
            FromViewToLightProjectionClipTransform = aLightMesh.myEffect.Parameters["FromViewToLightProjectionClipTransform"];
            WorldTransform = aLightMesh.myEffect.Parameters["WorldTransform"];
            LightPosition = aLightMesh.myEffect.Parameters["LightPosition"];
            LightFallOff = aLightMesh.myEffect.Parameters["LightFallOff"];
            LightColor = aLightMesh.myEffect.Parameters["LightColor"];
            LightDirection = aLightMesh.myEffect.Parameters["LightDirection"];
            FallOffAngleStart = aLightMesh.myEffect.Parameters["myFallOffAngleStart"];
            FallOffAngleEnd = aLightMesh.myEffect.Parameters["myFallOffAngleEnd"];
            LightFallOffEndFactor = aLightMesh.myEffect.Parameters["LightFallOffEndFactor"];
            FallOffConstant3 = aLightMesh.myEffect.Parameters["FallOffConstant3"];
        }

        public ListArray<spotLightStruct>[] mySpotLightArrays = new ListArray<spotLightStruct>[3];
        /// <summary>
        /// Unshadowed textured lights, keyed by texture, each with three fall-off lists created on
        /// first use.
        /// </summary>
        public Dictionary<Texture, ListArray<spotLightStruct>[]> mySpotLightDictionarys = new Dictionary<Texture,ListArray<spotLightStruct>[]>();

        /// <summary>
        /// Shadowed lights keep both their ShadowManager and their texture, which may be null,
        /// since the texture plays no part in routing them.
        /// </summary>
        public ListArray<KeyValuePair<ShadowManager, KeyValuePair<Texture, spotLightStruct>>>[] myShadowedSpotLightDictionarys = new ListArray<KeyValuePair<ShadowManager, KeyValuePair<Texture, spotLightStruct>>>[3];

        public ProcessedSpotLightModel()
        {
            for (int i = 0; i < 3; i++)
            {
                myShadowedSpotLightDictionarys[i] = new ListArray<KeyValuePair<ShadowManager, KeyValuePair<Texture, spotLightStruct>>>();
                mySpotLightArrays[i] = new ListArray<spotLightStruct>();
            }
        }

        /// <summary>
        /// aMatrix moves position and direction into the target space, and aInverseMatrix is
        /// premultiplied onto the light's projection clip matrix. A shadow manager takes precedence
        /// over a texture. A myFallOffType outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public void AddSpotInstance(LightInstance aLight, ref Matrix aMatrix, ref Matrix aInverseMatrix, ShadowManager aShadowManager)
        {
            // Declared without new, so every field, including myLightProjectionClipMatrix, must be
            // assigned before Add; that is why each of the three branches sets it.
            spotLightStruct loc_Light;
            loc_Light.myMatrix = aLight.myMatrix;
            loc_Light.myFallOff = aLight.myLightData.myFallOffDistance;
            // Intensity scales all four components and alpha is then restored: (1, 1, 1, 0.5) at
            // intensity 3 gives (3, 3, 3, 1.5), then (3, 3, 3, 0.5).
            loc_Light.myColor = aLight.GetColor() * aLight.GetIntensity();
            loc_Light.myColor.W = aLight.GetColor().W;
            loc_Light.myPosition = Vector3.Transform(aLight.myPosition, aMatrix);
            loc_Light.mySpotAngleFallOffStart = aLight.myLightData.myFallOffAngleStart;
            loc_Light.mySpotAngleFallOffEnd = aLight.myLightData.myFallOffAngleEnd;
            // TransformNormal ignores translation, and Normalize removes any scale in aMatrix:
            // direction (0, 0, -1) under a uniform scale of 2 becomes (0, 0, -2) and then (0, 0,
            // -1) again.
            loc_Light.myDirection = Vector3.TransformNormal(aLight.myDirection, aMatrix);
            loc_Light.myDirection.Normalize();

            loc_Light.myFallOffEndFactor = aLight.myLightData.myFallOffEndValue;
            loc_Light.myFallOffConstant3 = aLight.myLightData.myFallOffConstant3;

            if (aShadowManager != null)
            {
                // XNA multiplies row vectors left to right, so a point goes first through
                // aInverseMatrix and then through the light's projection clip matrix.
                loc_Light.myLightProjectionClipMatrix = aInverseMatrix * aLight.myLightProjectionClipMatrix;

                myShadowedSpotLightDictionarys[aLight.myLightData.myFallOffType].Add(new KeyValuePair<ShadowManager, KeyValuePair<Texture, spotLightStruct>>(aShadowManager, new KeyValuePair<Texture, spotLightStruct>(aLight.myLightData.mySpotLightTexture, loc_Light)));
            }
            else if (aLight.myLightData.mySpotLightTexture != null)
            {
                loc_Light.myLightProjectionClipMatrix = aInverseMatrix * aLight.myLightProjectionClipMatrix;

                // The first light for a texture creates its three fall-off lists, so the indexing
                // below finds the key.
                if (mySpotLightDictionarys.ContainsKey(aLight.myLightData.mySpotLightTexture) == false)
                {
                    ListArray<spotLightStruct>[] loc_Array = new ListArray<spotLightStruct>[3];
                    loc_Array[0] = new ListArray<spotLightStruct>();
                    loc_Array[1] = new ListArray<spotLightStruct>();
                    loc_Array[2] = new ListArray<spotLightStruct>();
                    
                    mySpotLightDictionarys.Add(aLight.myLightData.mySpotLightTexture, loc_Array);
                }

                mySpotLightDictionarys[aLight.myLightData.mySpotLightTexture][aLight.myLightData.myFallOffType].Add(loc_Light);
            }
            else
            {
                loc_Light.myLightProjectionClipMatrix = aInverseMatrix * aLight.myLightProjectionClipMatrix;
                mySpotLightArrays[aLight.myLightData.myFallOffType].Add(loc_Light);
            }
        }

        /// <summary>
        /// Lists are emptied and texture keys are kept, so after a Clear the dictionary may hold
        /// textures that have no lights.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < 3; i++)
            {
                mySpotLightArrays[i].Clear();
                myShadowedSpotLightDictionarys[i].Clear();
            }

            foreach (KeyValuePair<Texture, ListArray<spotLightStruct>[]> loc_Pair in mySpotLightDictionarys)
            {
                loc_Pair.Value[0].Clear();
                loc_Pair.Value[1].Clear();
                loc_Pair.Value[2].Clear();
            }
        }
    }
}
