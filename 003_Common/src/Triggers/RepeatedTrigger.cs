/*
 * A trigger that runs its action once a set delay has passed since it was enabled. The delay is
 * measured either on the time passed to Update or on Root's time-scale game clock. Restore must
 * run before the trigger can fire, because it builds the executed action by putting a command that
 * disables this trigger by name in front of myOnFire's action string. Firing or expiring clears
 * the active flag, so the trigger fires at most once per enable.
 */
namespace Common.Triggers
{
    using Microsoft.Xna.Framework;


    public class TimeTrigger : Trigger
    {
        public Common.Events.Action myOnFire;
        public float myTimeToTrigger;
        private float myEnableTime;
        private float myGameEnableTime;
        private Common.Events.Action myCurrentOnFire;
        public bool myWorksInTimeScale = false;
        float myWaitedTime = 0;

        private float myLastTime = -1;

        public float GetEnableTime()
        {
            return myEnableTime;
        }

        public TimeTrigger()
        {
        }

        public TimeTrigger(string aName)
        {
            myName = aName;
        }

        public void EnableRestore()
        {
            myActiveIsEnabledFlag = true;
        }

        public override void Enable()
        {
            myActiveIsEnabledFlag = true;
            // Both clocks are recorded, so either mode can measure its delay from this moment.
            myEnableTime = (float)Root.Instance.myCurrentTime;
            myGameEnableTime = (float)Root.Instance.myCurrentGameTimeInTimeScaleMode;
        }

        public void Reset()
        {
            myEnableTime = (float)Root.Instance.myCurrentTime;
            myGameEnableTime = (float)Root.Instance.myCurrentGameTimeInTimeScaleMode;
            myActiveIsEnabledFlag = false;
        }

        public void UnReset()
        {
            // The delay is added here and Update adds it again, so after UnReset the action fires
            // once about twice the delay has passed. Example: delay 3 and UnReset at time 10 fire
            // after time 16.
            myEnableTime = (float)Root.Instance.myCurrentTime + myTimeToTrigger;
            myGameEnableTime = (float)Root.Instance.myCurrentGameTimeInTimeScaleMode + myTimeToTrigger;
            myActiveIsEnabledFlag = true;
        }

        public override void Restore()
        {
            myActiveIsEnabledFlag = myIsEnabledFlag;
            // With an enable time of -1, an active restored trigger fires as soon as the clock
            // passes myTimeToTrigger - 1, unless Enable sets a real start time first.
            myEnableTime = -1;
            myGameEnableTime = -1;
            myCurrentOnFire = new Common.Events.Action("Command.DisableTrigger(" + myName + ");" + myOnFire.myActionString);
        }

        public override bool Update(float aCurrentTime, bool aIsAllowedToTriggerFlag, bool myIsGoingForwardFlag)
        {
            if (myActiveIsEnabledFlag == true)
            {
                if (myWorksInTimeScale == true)
                {
                    if (aIsAllowedToTriggerFlag == false && Root.Instance.myCurrentGameTimeInTimeScaleMode > myGameEnableTime + myTimeToTrigger)
                    {
                        myCurrentOnFire.Execute();
                        myActiveIsEnabledFlag = false;
                    }
                    
                }
                else
                {
                    // Outside time-scale mode, firing needs time to be moving forward. A trigger
                    // whose delay has passed while firing is not allowed is deactivated without
                    // running its action.
                    if (myIsGoingForwardFlag == true && aCurrentTime > myEnableTime + myTimeToTrigger)
                    {
                        if (aIsAllowedToTriggerFlag == true)
                        {
                            myCurrentOnFire.Execute();
                        }

                        myActiveIsEnabledFlag = false;
                    }
                }
            }

            return true;
        }

        public override void Intersect(Vector3 aPosition, bool aIsAllowedToTriggerFlag, string aKeyList, bool aAction, float aCurrentTime)
        {
        }
    }
}
