/*
 * Holds area triggers in a list and forwards restore, update and intersect calls to each in list
 * order.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common.Triggers
{
    public class AreaTriggerContainer
    {
        public List<AreaTrigger> myAreaTriggers = new List<AreaTrigger>();

        public void Restore()
        {
            for (int i = 0; i < myAreaTriggers.Count; i++)
            {
                myAreaTriggers[i].Restore();
                // Init runs after Restore on each trigger so the pressed symbol's direction suffix
                // is parsed again.
                myAreaTriggers[i].Init();
            }
        }

        public void Clear()
        {
            myAreaTriggers.Clear();
        }

        public int Count()
        {
            return myAreaTriggers.Count;
        }

        public AreaTrigger GetTrigger(int aIndex)
        {
            return myAreaTriggers[aIndex];
        }

        public void AddTrigger(AreaTrigger aTrigger)
        {
            myAreaTriggers.Add(aTrigger);
        }

        public string GetTriggerName()
        {
            // With three triggers held this gives "AreaTrigger3", a name for the next one; after
            // Clear numbering starts again at 0.
            string name = "AreaTrigger" + myAreaTriggers.Count;
            return name;
        }

        public void Update(float aCurrentTime, bool aIsAllowedToTriggerFlag, bool aIsGoingForwardFlag)
        {
            for (int i = 0; i < myAreaTriggers.Count; i++)
            {
                // Call after the frame's Intersect, since each trigger's Update clears its
                // presence flag.
                myAreaTriggers[i].Update(aCurrentTime, aIsAllowedToTriggerFlag, aIsGoingForwardFlag);
            }
        }

        public void Intersect(Vector3 aPosition, bool aIsAllowedToTriggerFlag, string aKey, bool aAction, float aCurrentTime)
        {
            for (int i = 0; i < myAreaTriggers.Count; i++)
            {
                myAreaTriggers[i].Intersect(aPosition, aIsAllowedToTriggerFlag, aKey, aAction, aCurrentTime);
            }
        }

    }
}
