/*
 * Pairs a time with a script string. The run flag starts false in both constructors and is left
 * out of content serialization, so it is never stored.
 */
using Microsoft.Xna.Framework.Content;

namespace Common.Animation
{
    public class ScriptKeyFrame
    {
        public double myTime;
        public string myScript;

        [ContentSerializerIgnore]
        public bool myHasBeenRun;

        public ScriptKeyFrame()
        {
            myTime = 0.0;
            myHasBeenRun = false;
            myScript = "";
        }

        public ScriptKeyFrame(double aTime, string aScript)
        {
            myTime = aTime;
            myHasBeenRun = false;
            myScript = aScript;
        }
    }
}
