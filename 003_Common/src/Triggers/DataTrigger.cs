/*
 * Trigger that runs its action when an active counter, changed through Increase and Decrease, is
 * decremented to exactly zero. Update only returns true, and Intersect does nothing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Common.Events;

namespace Common.Triggers
{
    public class DataTrigger : Trigger
    {
        public DataTrigger()
        {
            
        }

        public Common.Events.Action myOnFire;

        public int myDataCounter;
        public int myActiveDataCounter;

        /// <summary>
        /// Copies the configured enable flag and starting count into the active fields. Increase
        /// and Decrease act only while that active flag is set.
        /// </summary>
        public override void Restore()
        {
            myActiveIsEnabledFlag = myIsEnabledFlag;
            myActiveDataCounter = myDataCounter;
        }

        public DataTrigger(string aName)
            : base() 
        {
            myName = aName;
        }

        public override bool Update(float aElapsedTime, bool aIsAllowedToTriggerFlag, bool myIsGoingForwardFlag)
        {
            return true;
        }
        public override void Intersect(Vector3 aPosition, bool aIsAllowedToTriggerFlag, string aKeyList, bool aAction, float aCurrentTime)
        {
            
        }

        public void Increase()
        {
            if (myActiveIsEnabledFlag)
                {
                    myActiveDataCounter += 1;
                }
        }

        public void Decrease()
        {
            if (myActiveIsEnabledFlag)
            {
                myActiveDataCounter-= 1;

                // Fires only on the step that lands on zero: from 2, two Decrease calls fire once,
                // and a third goes to -1 without firing.
                if (myActiveDataCounter == 0)
                {
                    myOnFire.Execute();
                }
            }
        }
    }
}
