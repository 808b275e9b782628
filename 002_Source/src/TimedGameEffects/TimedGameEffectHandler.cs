/*
 * Keeps a list of timed game effects, updates each one with the frame step, and drops those whose
 * Update returns false. Update returns false when more than 10 force effects were present, counted
 * before any are removed during this update.
 */
using System.Collections.Generic;

namespace EuphoriaGame.TimedGameEffects
{
    public class TimedGameEffectHandler
    {
        private List<TimedGameEffect> myTimedGameEffects = new List<TimedGameEffect>();

        public TimedGameEffectHandler() { }

        public void Add(TimedGameEffect aEffect)
        {
            myTimedGameEffects.Add(aEffect);
        }

        public bool Update(int aElapsedFrame)
        {
            int myNrOfForceEffects = 0;
            for (int i = myTimedGameEffects.Count - 1; i >= 0; i--)
            {
                if (myTimedGameEffects[i] is TimedForceEffect)
                {
                    myNrOfForceEffects++;
                }
            }

            // Walking backwards lets RemoveAt run without skipping the element that would shift
            // into the removed slot.
            for (int i = myTimedGameEffects.Count - 1; i >= 0; i--)
            {
                if (!myTimedGameEffects[i].Update(aElapsedFrame))
                {
                    myTimedGameEffects.RemoveAt(i);
                }
            }

            if (myNrOfForceEffects > 10)
            {
                return false;
            }

            return true;
        }

        public void Clear()
        {
            myTimedGameEffects.Clear();
        }
    }
}
