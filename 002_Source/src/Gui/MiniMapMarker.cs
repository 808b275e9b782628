/*
 * Holds the position, size, texture, tint and rotation of one minimap marker, and the constructor
 * sets all five fields from its arguments in one step.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EuphoriaGame.Gui {
    struct MiniMapMarker {
        public Vector2 mySize;
        public Vector2 myPosition;
        public Texture2D myMarker;
        public Color myMarkerColor;
        public float myRotation;

        public MiniMapMarker( Vector2 aPosition, Vector2 aSize, Texture2D aMarker, Color aColor, float aRotation ) {
            myPosition = aPosition;
            myMarker = aMarker;
            myMarkerColor = aColor;
            myRotation = aRotation;
            mySize = aSize;
        }
    }
}
