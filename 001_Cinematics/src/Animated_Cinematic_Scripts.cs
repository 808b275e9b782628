using Common.Animation;
using Common.Events;
using Nemesis3D;
using System.Collections.Generic;

namespace Cinematics
{
    public class AnimatedScript
    {
        private float myElapsedTime;
        public List<ScriptKeyFrame> myKeyFrames;
        private float myDuration;

        public AnimatedScript(float aDuration, List<ScriptKeyFrame> someKeyFrames)
        {
            myElapsedTime = 0.0f;
            myDuration = aDuration;
            myKeyFrames = someKeyFrames;
        }

        public void Reset()
        {
            myElapsedTime = 0.0f;
            // Clearing the flags lets a replay run every script again.
            for (int i = 0; i < myKeyFrames.Count; i++)
                myKeyFrames[i].myHasBeenRun = false;
        }

        /// <returns>True when cinematic is done</returns>
        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;

            string script = GetScript();

            if(script != null)
                ActionExecuter.Eval(script);

            if (myElapsedTime >= myDuration)
                return true;

            return false;
        }

        /// <summary>
        /// Returns at most one due script per call, in list order. If several fall due in one
        /// frame, the rest run on later updates, one each.
        /// </summary>
        private string GetScript()
        {
            for(int i = 0; i < myKeyFrames.Count; i++)
            {
                if(myKeyFrames[i].myTime <= myElapsedTime && myKeyFrames[i].myHasBeenRun == false)
                {
                    // Marked before returning so the script never runs twice until Reset.
                    myKeyFrames[i].myHasBeenRun = true;
                    return myKeyFrames[i].myScript;
                }
            }

            return null;
        }
    }
}
