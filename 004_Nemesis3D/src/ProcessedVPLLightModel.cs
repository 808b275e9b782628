/*
 * Gathers VPL instances into one list of VPLLightStruct for drawing with myLightMesh;
 * AddVPLInstance appends to it and Clear empties it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;
using Common;

namespace Nemesis3D
{
    public class ProcessedVPLLightModel
    {
        public Model_Mesh myLightMesh;
        public ListArray<VPLLightStruct> myVPLLightArray = new ListArray<VPLLightStruct>();      

        public void AddVPLInstance(VPL aLight, ref Matrix aMatrix)
        {
            // new zero-fills the struct, so any field not set below keeps its default.
            VPLLightStruct loc_Light = new VPLLightStruct();
            loc_Light.myMatrix = aLight.myToWorldMatrix;

            loc_Light.myColor.X = aLight.myColor.X;
            loc_Light.myColor.Y = aLight.myColor.Y;
            loc_Light.myColor.Z = aLight.myColor.Z;
            // Only RGB is copied; alpha is fixed at 1 and no intensity factor is applied.
            loc_Light.myColor.W = 1.0f;

            loc_Light.myPosition = Vector3.Transform(aLight.myPosition, aMatrix);
            // The position takes aMatrix's translation, while TransformNormal applies only its
            // rotation and scale to the direction.
            loc_Light.myDirection = Vector3.TransformNormal(aLight.myDirection, aMatrix);

            loc_Light.myCutOffValue = aLight.myCutOffValue;

            myVPLLightArray.Add(loc_Light);
        }

        public void Clear()
        {
            myVPLLightArray.Clear();
        }
    }
}
