/*
 * Counts elapsed frames against a period set from a configured time and reports each time the
 * count crosses that period, going forward or backward.
 */
using EuphoriaGame.Gui;
using EuphoriaGame.TimedEffects;
using Nemesis3D;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Common;

namespace EuphoriaGame.GameObjects
{
    public class LinearTimer : TimeDecorator
    {
        int myFramesToTrigger;
        float myTime;

        LinearTimeData myTimerData;

        public LinearTimer(LinearTimeData aTimer)
        {
            // The cast truncates, so a time shorter than one frame gives a period of zero.
            myFramesToTrigger = (int)(aTimer.myTimeToTrigger / Common.Root.Instance.myFrameTime);
            myTimerData = aTimer;

            myTime = 0;
        }

        public bool Update(int myElapsedFrame)
        {
            myTime += myElapsedFrame;

            // The test is strict. With a period of 30, a total of 30 returns false, while 33 wraps
            // to 3 and returns true. Each call removes or adds at most one period.
            if (myTime > myFramesToTrigger)
            {
                myTime -= myFramesToTrigger;
                return true;
            }
            else if (myTime < 0)
            {
                myTime += myFramesToTrigger;
                return true;
            }

            return false;

        }
    }
}
