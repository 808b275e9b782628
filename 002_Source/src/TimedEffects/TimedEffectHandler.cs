/*
 * Runs timed effects in two groups. Parallel effects all update every tick and are dropped once
 * Update returns true. Non-parallel effects form a queue in which only the head is updated and
 * removed when it finishes. EventClear lets each effect decide through ShouldClear whether an
 * event clears it.
 */
using Cinematics;
using System.Collections.Generic;
using Common;
using System.Xml.Serialization;

namespace EuphoriaGame.TimedEffects
{
    public class TimedEffectHandler
    {
        List<TimedEffect> myTimedEffects = new List<TimedEffect>();
        List<TimedEffect> myNonParalellTimedEffects = new List<TimedEffect>();

        public void Clear()
        {
            myTimedEffects.Clear();
            if (myNonParalellTimedEffects.Count > 0)
            {
                // Only the head gets one last Update call with 100.0f before the queue is emptied;
                // effects still waiting get no call.
                myNonParalellTimedEffects[0].Update(100.0f);
            }
            myNonParalellTimedEffects.Clear();
        }

        public void EventClear()
        {
            for (int i = myTimedEffects.Count - 1; i >= 0; i--)
            {
                if (myTimedEffects[i].ShouldClear())
                {
                    myTimedEffects[i].Clear();
                }
            }
            for (int i = myNonParalellTimedEffects.Count - 1; i >= 0; i--)
            {
                if (myNonParalellTimedEffects[i].ShouldClear())
                {
                    // The running head is cleared in place through its own Clear and stays queued,
                    // while waiting effects that should clear are removed outright.
                    if (i == 0)
                    {
                        myNonParalellTimedEffects[i].Clear();
                    }
                    else
                    {
                        myNonParalellTimedEffects.RemoveAt(i);
                    }
                }
            }
        }

        public void Add(TimedEffect aEffect)
        {
            if (!aEffect.IsParalell())
            {
                myNonParalellTimedEffects.Add(aEffect);
                return;
            }
            myTimedEffects.Add(aEffect);
        }

        public void Update(float aElapsedTime)
        {
            // Iterates backwards so removing a finished effect keeps the indices still to be
            // visited valid.
            for (int i = myTimedEffects.Count - 1; i >= 0; i--)
            {
                if (myTimedEffects[i].Update(aElapsedTime))
                {
                    myTimedEffects.RemoveAt(i);
                }
            }
            if((myNonParalellTimedEffects.Count > 0) && myNonParalellTimedEffects[0].Update(aElapsedTime))
            {
                myNonParalellTimedEffects.RemoveAt(0);
            }
        }
    }
}
