/*
 * Runs script actions when a position enters or stays in a vertical cylinder around a sphere's
 * center, and records entry times so time can run backwards. Each frame Intersect must come first
 * to mark the trigger as inhabited; Update then compares this frame with the last, runs exit and
 * delayed actions and clears the frame flag. Entry times go on a stack that is popped when time
 * goes back past them, so the delayed state follows the clock.
 */
using System;
using System.Collections.Generic;
using Common.Animation;
using Common.Events;
using Microsoft.Xna.Framework;

namespace Common.Triggers
{
    public class AreaTrigger : Trigger
    {
        public Common.Events.Action myOnEnter;
        public Common.Events.Action myDelayedOnEnter;
        public Common.Events.Action myOnDelayedExit;
        public Common.Events.Action myOnExit;
        public Common.Events.Action myOnFirstEnter;
        bool myHasBeenTriggeredFlag;
        public bool myHasBeenDelayedTriggeredFlag;
        public bool myWasInhabitedLastFrameFlag;
        public bool myWasInhabitedThisFrameFlag;
        public BoundingSphere myBoundingSphere;
        public string myKey;
        public string mySymbol;
        public string myPressedSymbol;
        /// <summary>
        /// -1 means no entry recorded; otherwise the time of the latest entry, matching the top of
        /// the stack below.
        /// </summary>
        public float myPressedTimeStamp = -1;
        public float myDelayTime;
        public bool myWorksInTimeScale;

        readonly List<float> myPressedTimeStamps = new List<float>();
        string myRealSymbol;
        float myRotation;


        public string GetRealSymbol()
        {
            return myRealSymbol;
        }

        public float GetRotation()
        {
            return myRotation;
        }

        /// <summary>
        /// Checks suffixes case-insensitively in the order up, down, right, left, stripping each
        /// one found, so the last match sets the angle: "ButtonLeft" gives "Button" and 180
        /// degrees, "ArrowUp" gives "Arrow" and 270. A null symbol gives a null real symbol and
        /// angle 0.
        /// </summary>
        public void Init()
        {
            string s = myPressedSymbol;
            float r = 0;

            if (s != null)
            {
                if (s.Length >= 2 && s.Substring(s.Length - 2).ToLower() == "up")
                {
                    r = MathHelper.ToRadians(270);
                    s = s.Substring(0, s.Length - 2);
                }
                if (s.Length >= 4 && s.Substring(s.Length - 4).ToLower() == "down")
                {
                    r = MathHelper.ToRadians(90);
                    s = s.Substring(0, s.Length - 4);
                }
                if (s.Length >= 5 && s.Substring(s.Length - 5).ToLower() == "right")
                {
                    r = MathHelper.ToRadians(0);
                    s = s.Substring(0, s.Length - 5);
                }
                if (s.Length >= 4 && s.Substring(s.Length - 4).ToLower() == "left")
                {
                    r = MathHelper.ToRadians(180);
                    s = s.Substring(0, s.Length - 4);
                }
            }
            myRealSymbol = s;
            myRotation = r;

        }

        public AreaTrigger()
        {
        }

        public AreaTrigger(string aName)
        {
            myName = aName;
        }

        /// <summary>
        /// Returns runtime state to its start, taking the active enabled flag from the configured
        /// one.
        /// </summary>
        public override void Restore()
        {
            myActiveIsEnabledFlag = myIsEnabledFlag;
            myHasBeenTriggeredFlag = false;
            myHasBeenDelayedTriggeredFlag = false;
            myWasInhabitedLastFrameFlag = false;
            myWasInhabitedThisFrameFlag = false;
            myPressedTimeStamp = -1;
            myPressedTimeStamps.Clear();


        }

        /// <summary>
        /// Only lets the delayed enter action fire again; entry state and times stay.
        /// </summary>
        public void Reset()
        {
            myHasBeenDelayedTriggeredFlag = false;
        }

        public override bool Update(float aCurrentTime, bool myIsAllowedToTriggerMode, bool myIsGoingForwardFlag)
        {
            if (myIsGoingForwardFlag)
            {
                // Exit actions run on the first update after the area empties, and delayed exit
                // only if delayed enter had fired.
                if (myWasInhabitedThisFrameFlag == false)
                {
                    if (myWasInhabitedLastFrameFlag)
                    {
                        if (myIsAllowedToTriggerMode && myActiveIsEnabledFlag)
                        {
                            myOnExit.Execute();
                            if (myHasBeenDelayedTriggeredFlag)
                            {
                                myOnDelayedExit.Execute();
                                myHasBeenDelayedTriggeredFlag = false;
                            }
                        }
                    }
                }
                else
                {
                    // Fires once per stay: entered at 10 with a delay of 2, it fires at the first
                    // update after time 12.
                    if (myHasBeenDelayedTriggeredFlag == false && aCurrentTime - myDelayTime > myPressedTimeStamp)
                    {
                        if (myIsAllowedToTriggerMode && myActiveIsEnabledFlag)
                        {
                            myDelayedOnEnter.Execute();
                            myHasBeenDelayedTriggeredFlag = true;
                        }
                    }
                }
            }
            else
            {

                // Going backwards no actions run; the delayed flag is recomputed from the clock to
                // match the state at this time.
                if (myWasInhabitedThisFrameFlag == false)
                {
                    myHasBeenDelayedTriggeredFlag = false;
                }
                else
                {
                    if (aCurrentTime - myDelayTime <= myPressedTimeStamp)
                    {
                        myHasBeenDelayedTriggeredFlag = false;
                    }
                    else
                    {
                        myHasBeenDelayedTriggeredFlag = true;
                    }

                    // Stamps [5, 12] at time 11 leave [5] and a latest entry of 5; emptying the
                    // stack sets -1.
                    if (myPressedTimeStamps.Count != 0 && aCurrentTime < myPressedTimeStamps[myPressedTimeStamps.Count - 1])
                    {
                        myPressedTimeStamps.RemoveAt(myPressedTimeStamps.Count - 1);
                        if (myPressedTimeStamps.Count == 0)
                        {
                            myPressedTimeStamp = -1;
                        }
                        else
                        {
                            myPressedTimeStamp = myPressedTimeStamps[myPressedTimeStamps.Count - 1];
                        }
                    }
                }
            }

            // Rolls the frame flags, so Intersect must mark presence again before the next Update.
            myWasInhabitedLastFrameFlag = myWasInhabitedThisFrameFlag;
            myWasInhabitedThisFrameFlag = false;
            return true;
        }

        /// <summary>
        /// Horizontal XZ distance must be within the radius and height within twice it: radius 3 at
        /// the origin takes (2, 5, 2), about 2.83 across and 5 up.
        /// </summary>
        public bool Intersects(Vector3 aPosition)
        {
            Vector2 pos = new Vector2(aPosition.X, aPosition.Z);
            Vector2 pos2 = new Vector2(myBoundingSphere.Center.X, myBoundingSphere.Center.Z);

            if ((pos - pos2).Length() > myBoundingSphere.Radius)
            {
                return false;
            }
            if (Math.Abs(aPosition.Y - myBoundingSphere.Center.Y) > myBoundingSphere.Radius * 2.0f)
            {
                return false;
            }

            return true;
        }

        public override void Intersect(Vector3 aPosition, bool myIsAllowedToTriggerMode, string aKey, bool aAction, float aCurrentTime)
        {
            if (myActiveIsEnabledFlag)
            {
                bool triggerable = false;
                // An empty key list matches anything; a given key matches when contained in myKey
                // unless "!" plus the key is also there; no key matches lists with "!"; an action
                // matches lists with "ACT". Matching is by substring, so "A!B" accepts "A" and
                // turns away "B".
                triggerable |= myKey == null || myKey.Length == 0;
                triggerable |= aKey != null && myKey != null && myKey.Contains(aKey) && !myKey.Contains("!" + aKey);
                triggerable |= aKey == null && myKey != null && myKey.Contains("!");
                triggerable |= (aAction && myKey != null) && myKey.Contains("ACT");

                // Outside trigger mode a trigger that never fired stays out unless it works in
                // time scale; one that already fired can still be marked inhabited.
                if (myIsAllowedToTriggerMode == false && myHasBeenTriggeredFlag == false && myWorksInTimeScale == false)
                {
                    triggerable = false;
                }


                if (triggerable && Intersects(aPosition))
                {
                    myWasInhabitedThisFrameFlag = true;
                    // A first entry runs first-enter and then enter; during a reset both are
                    // skipped but the entry time is still recorded.
                    if (myHasBeenTriggeredFlag == false)
                    {
                        if (myIsAllowedToTriggerMode || myWorksInTimeScale)
                        {
                            if (Root.Instance.myIsResetingFlag == false)
                            {
                                myOnFirstEnter.Execute();
                            }
                            myPressedTimeStamp = aCurrentTime;
                            myPressedTimeStamps.Add(aCurrentTime);
                        }

                        // Set even when actions were not allowed, so a later allowed entry runs
                        // only enter, not first-enter.
                        myHasBeenTriggeredFlag = true;
                        if ((myIsAllowedToTriggerMode || myWorksInTimeScale) && Root.Instance.myIsResetingFlag == false) { myOnEnter.Execute(); }
                    }
                    else
                    {
                        // Later entries count only when the area was empty last frame, so staying
                        // inside records no new time.
                        if (myWasInhabitedLastFrameFlag == false)
                        {
                            if (myIsAllowedToTriggerMode || myWorksInTimeScale)
                            {
                                if (Root.Instance.myIsResetingFlag == false)
                                {
                                    myOnEnter.Execute();
                                }
                                myPressedTimeStamp = aCurrentTime;
                                myPressedTimeStamps.Add(aCurrentTime);
                            }
                        }
                    }
                }
            }
        }
    }
}
