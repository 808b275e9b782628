/*
 * Keeps a list of TimeTrigger objects and forwards Restore and Update to each one in list order.
 * Update passes the elapsed time and both flags on unchanged. The remaining members add, read by
 * index, count and clear.
 */
using System.Collections.Generic;

namespace Common.Triggers
{
    public class TimeTriggerContainer
    {
        public List<TimeTrigger> myTimeTriggers = new List<TimeTrigger>();

        public void Restore()
        {
            for (int i = 0; i < myTimeTriggers.Count; i++)
            {
                myTimeTriggers[i].Restore();
            }
        }

        /// <summary>
        /// Every trigger receives the same arguments, and the container does no filtering of its
        /// own.
        /// </summary>
        public void Update(float aElapsedTime, bool aIsAllowedToTriggerFlag, bool aIsGoingForwardFlag)
        {
            for (int i = 0; i < myTimeTriggers.Count; i++)
            {
                myTimeTriggers[i].Update(aElapsedTime, aIsAllowedToTriggerFlag, aIsGoingForwardFlag);
            }
        }

        public void Clear()
        {
            myTimeTriggers.Clear();
        }

        public int Count()
        {
            return myTimeTriggers.Count;
        }

        public TimeTrigger GetTrigger(int aIndex)
        {
            return myTimeTriggers[aIndex];
        }

        public void AddTrigger(TimeTrigger aTrigger)
        {
            myTimeTriggers.Add(aTrigger);
        }

        /// <summary>
        /// Builds a name from the current count, for example TimeTrigger0 when the container is
        /// empty. Names repeat after Clear, because the count restarts at zero.
        /// </summary>
        public string GetTriggerName()
        {
            string lReturn = "TimeTrigger" + myTimeTriggers.Count;
            return lReturn;
        }
    }
}
