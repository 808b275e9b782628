/*
 * Holds a colored bar's rectangle and clips it on the left against a minimum corner, making its
 * position relative to that corner.
 */
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Gui
{
    public class BarToRender
    {
        public Color myColor;
        public Vector2 myPosition;
        public Vector2 mySize;

        public BarToRender(Color aColor, Vector2 aPosition, Vector2 aSize)
        {
            myColor  = aColor;
            myPosition = aPosition;
            mySize = aSize;
        }

        public void Clip(Vector2 aMin)
        {
           

            // Position 5, size 20, min 10 gives size 15 and X 10, then 0 after the shift; Y is
            // only shifted.
            if(myPosition.X - aMin.X <= 0)
            {
                mySize.X = myPosition.X + mySize.X - aMin.X;            
                myPosition.X = aMin.X;
            }
            myPosition.X -= aMin.X;
            myPosition.Y -= aMin.Y;
        }
    }
}
