/*
 * Plain data naming visual timers and their render positions; special timers also carry text, and
 * a list class holds both kinds.
 */
using Microsoft.Xna.Framework;

namespace Common
{
    public class VisualTimerInit
    {
        public string myName;
        public Vector2 myRenderPosition;
    }

    public class SpecialVisualTimerInit
    {
        public string myName;
        public Vector2 myRenderPosition;
        public string myText;
    }


    public class VisualTimerList
    {
        public System.Collections.Generic.List<VisualTimerInit> myTimers;
        public System.Collections.Generic.List<SpecialVisualTimerInit> mySpecialTimers;
    }

}
