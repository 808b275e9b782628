/*
 * Abstract base for triggers with a name and two enabled flags: myIsEnabledFlag holds the
 * configured state and myActiveIsEnabledFlag the one in effect, which AreaTrigger.Restore copies
 * from the configured one.
 */
using Microsoft.Xna.Framework;

namespace Common.Triggers
{
    public abstract class Trigger
    {
        public abstract void Restore();
        public abstract bool Update(float aCurrentTime, bool aIsAllowedToTriggerFlag, bool myIsGoingForwardFlag);
        public abstract void Intersect(Vector3 aPosition, bool aIsAllowedToTriggerFlag, string aKeyList, bool aAction, float aCurrentTime);

        public string GetName() { return myName; }
        public void SetName(string aName) { myName = aName; }
        public bool GetEnabledFlag() { return myActiveIsEnabledFlag; }

        /// <summary>
        /// Enable and Disable set both flags so the change survives a restore.
        /// </summary>
        public virtual void Enable()
        {
            myActiveIsEnabledFlag = true;
            myIsEnabledFlag = true;
        }

        public void Disable()
        {
            myActiveIsEnabledFlag = false;
            myIsEnabledFlag = false;
        }
        public string myName;

        public bool myActiveIsEnabledFlag;
        public bool myIsEnabledFlag;
        public bool myIsScriptFlag;
    }
}
