/*
 * Bundles a file name, an origin, a tile size and a Y scale for height-field setup.
 */
namespace Common
{
    public struct HeightFieldInitStruct
    {
        public string myFileName;
        public Microsoft.Xna.Framework.Vector3 myOriginPosition;
        public float myTilesize;
        public float myYScale;
    }
}
