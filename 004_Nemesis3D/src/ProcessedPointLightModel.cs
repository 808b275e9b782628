/*
 * Sorts processed point lights into buckets so they can be drawn with one shared light mesh and
 * its effect. SetLightMesh stores the mesh and caches its effect parameters by name, so it has to
 * run before those fields are read. AddPointInstance turns a light instance into a
 * pointLightStruct and files it under one of three routes: shadowed lights, lights keyed by
 * projection texture, or plain lights. Each route is split three ways by fall-off type. Clear
 * empties every bucket but keeps the texture keys and their arrays, so later Add calls reuse them.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;
using Common;

namespace Nemesis3D
{
    public class ProcessedPointLightModel
    {
        public Model_Mesh myLightMesh;
        public EffectParameter LightProjectionTexture;
        public EffectParameter CameraPosition;
        public EffectParameter ViewTransform;
        public EffectParameter ProjectionTransform;
        public EffectParameter FarPlane;
        public EffectParameter WorldTransform;

        public EffectParameter LightPosition;
        public EffectParameter LightFallOff;
        public EffectParameter LightColor;

        public EffectParameter LightFallOffEndFactor;
        public EffectParameter FallOffConstant3;

        public void SetLightMesh(Model_Mesh aLightMesh)
        {
            this.myLightMesh = aLightMesh;
            
            // Each handle is looked up once here, so drawing code can set values without a string
            // lookup each time.
            LightProjectionTexture = aLightMesh.myEffect.Parameters["lightProjectionTexture"];
            CameraPosition = aLightMesh.myEffect.Parameters["CameraPosition"];
            ViewTransform = aLightMesh.myEffect.Parameters["ViewTransform"];
            ProjectionTransform = aLightMesh.myEffect.Parameters["ProjectionTransform"];
            FarPlane = aLightMesh.myEffect.Parameters["FarPlane"];
            WorldTransform = aLightMesh.myEffect.Parameters["WorldTransform"];
            LightPosition = aLightMesh.myEffect.Parameters["LightPosition"];
            LightFallOff = aLightMesh.myEffect.Parameters["LightFallOff"];
            LightColor = aLightMesh.myEffect.Parameters["LightColor"];
            LightFallOffEndFactor = aLightMesh.myEffect.Parameters["LightFallOffEndFactor"];
            FallOffConstant3 = aLightMesh.myEffect.Parameters["LightFallOffConstant3"];
        }

        /// <summary>
        /// Unshadowed lights that have a projection texture, keyed by that texture; each value
        /// holds three lists indexed by fall-off type.
        /// </summary>
        public Dictionary<Texture, ListArray<pointLightStruct>[]> myPointLightDictionarys = new Dictionary<Texture,ListArray<pointLightStruct>[]>();

        /// <summary>
        /// Unshadowed lights without a texture, one list each for fall-off types 0, 1 and 2.
        /// </summary>
        public ListArray<pointLightStruct>[] myPointLightArrays = new ListArray<pointLightStruct>[3];

        /// <summary>
        /// Shadowed lights paired with their ShadowManager, one list per fall-off type; a texture
        /// on such a light is not kept.
        /// </summary>
        public ListArray<KeyValuePair<ShadowManager, pointLightStruct>>[] myShadowedPointLightDictionarys = new ListArray<KeyValuePair<ShadowManager, pointLightStruct>>[3];

        public ProcessedPointLightModel()
        {
            for (int i = 0; i < 3; i++)
            {
                myPointLightArrays[i] = new ListArray<pointLightStruct>();
                myShadowedPointLightDictionarys[i] = new ListArray<KeyValuePair<ShadowManager, pointLightStruct>>();
            }
        }

        /// <summary>
        /// Converts aLight into draw data, moving its position by aMatrix. A light with a shadow
        /// manager always goes to the shadowed lists, even when it has a texture. myFallOffType
        /// indexes arrays of length 3, so any value outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public void AddPointInstance(LightInstance aLight, ref Matrix aMatrix, ShadowManager aShadowManager)
        {
            // Declared without new, so C# requires each field to be assigned before the struct is
            // passed to Add.
            pointLightStruct loc_Light;
            loc_Light.myMatrix = aLight.myMatrix;
            loc_Light.myFallOff = aLight.myLightData.myFallOffDistance;
            // Scales all four components by intensity and then restores the unscaled alpha: colour
            // (1, 0.5, 0, 0.8) at intensity 2 becomes (2, 1, 0, 1.6) and then (2, 1, 0, 0.8).
            loc_Light.myColor = aLight.GetColor() * aLight.GetIntensity();
            loc_Light.myColor.W = aLight.GetColor().W;
            loc_Light.myPosition = Vector3.Transform(aLight.myPosition, aMatrix);

            loc_Light.myFallOffEndFactor = aLight.myLightData.myFallOffEndValue;
            loc_Light.myFallOffConstant3 = aLight.myLightData.myFallOffConstant3;


            if (aShadowManager != null)
            {
                myShadowedPointLightDictionarys[aLight.myLightData.myFallOffType].Add(new KeyValuePair<ShadowManager, pointLightStruct>(aShadowManager, loc_Light));
            }
  
            else if (aLight.myLightData.myPointLightTexture != null)
            {
                // The first light for a texture creates its three fall-off lists, so the indexing
                // below always finds the key.
                if (myPointLightDictionarys.ContainsKey(aLight.myLightData.myPointLightTexture) == false)
                {
                    ListArray<pointLightStruct>[] loc_Array = new ListArray<pointLightStruct>[3];
                    loc_Array[0] = new ListArray<pointLightStruct>();
                    loc_Array[1] = new ListArray<pointLightStruct>();
                    loc_Array[2] = new ListArray<pointLightStruct>();
                    
                    myPointLightDictionarys.Add(aLight.myLightData.myPointLightTexture, loc_Array);
                }

                myPointLightDictionarys[aLight.myLightData.myPointLightTexture][aLight.myLightData.myFallOffType].Add(loc_Light);
            }
            else
            {
                myPointLightArrays[aLight.myLightData.myFallOffType].Add(loc_Light);
            }
        }

        /// <summary>
        /// Lists are emptied rather than replaced, and texture keys stay in the dictionary, so
        /// after a Clear it can hold textures whose lists are all empty.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < 3; i++)
            {
                myPointLightArrays[i].Clear();
                myShadowedPointLightDictionarys[i].Clear();
            }

            foreach (KeyValuePair<Texture, ListArray<pointLightStruct>[]> loc_Pair in myPointLightDictionarys)
            {
                loc_Pair.Value[0].Clear();
                loc_Pair.Value[1].Clear();
                loc_Pair.Value[2].Clear();
            }
        }
    }
}
