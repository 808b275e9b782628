/*
 * Gathers four texture names, a mask file name and the height field that are used together to
 * initialise height-field rendering.
 */
using Common;

namespace Nemesis3D
{
    public struct HeightFieldRenderInitStruct
    {
        public string mySandTexture;
        public string myErosionTexture;
        public string myVegetationTexture;
        public string myRockTexture;
        public string myMaskFile;
        public HeightField myHeightField;
    }
}
