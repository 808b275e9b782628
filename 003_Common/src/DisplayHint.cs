/*
 * Plain data for a hint: an event ID, image name, message text, position, life length and fade
 * time.
 */
using Microsoft.Xna.Framework;

namespace Common
{
    public class DisplayHint
    {
        public string myEventID;
        public string myImageName;
        public string myMessage;
        public Vector2 myPosition;
        public float myLifeLength;
        public float myFadeTime;

        public DisplayHint() { }
    }  
  
}
