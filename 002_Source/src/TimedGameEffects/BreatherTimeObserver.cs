/*
 * Plays six breathing cues in turn while a time trigger is enabled, splitting the trigger's time
 * into six equal slices and keeping only the current slice's cue playing. Update disposes cues
 * that have finished, starts the cue for the current slice if its slot is empty, and asks the
 * others to stop as authored. When the trigger is disabled every cue is stopped and finished ones
 * are released.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Common.Triggers;

namespace EuphoriaGame.TimedGameEffects
{
    class BreatherTimeObserver : TimedGameEffect
    {
        TimeTrigger myTrigger;
        private const int myNumSounds = 6;
        Cue[] mySounds = new Cue[myNumSounds];
        string[] myCueNames = new string[myNumSounds];
        /// <summary>
        /// Seven boundaries for six slices: with myTimeToTrigger 12 they are 0, 2, 4, 6, 8, 10 and
        /// 12, and slice ii runs from myBreakPoints[ii] up to but not including myBreakPoints[ii +
        /// 1].
        /// </summary>
        float[] myBreakPoints = new float[myNumSounds + 1];
        public BreatherTimeObserver(string aTriggerName)
        {
            myTrigger = Common.Root.Instance.myTriggerDictionary.GetTrigger(aTriggerName) as TimeTrigger;
            myCueNames[0] = "Breathing Part 1";
            myCueNames[1] = "Breathing Part 2";
            myCueNames[2] = "Breathing Part 3";
            myCueNames[3] = "Breathing Part 4";
            myCueNames[4] = "Breathing Part 5";
            myCueNames[5] = "Breathing Part 6";

            mySounds[0] = null;
            mySounds[1] = null;
            mySounds[2] = null;
            mySounds[3] = null;
            mySounds[4] = null;
            mySounds[5] = null;

            for (int ii = 0; ii < myNumSounds + 1; ++ii)
            {
                myBreakPoints[ii] = (myTrigger.myTimeToTrigger * (float)ii / (float)myNumSounds);
            }
        }

        public bool Update(int aElapsedframe)
        {
            if (myTrigger.myActiveIsEnabledFlag)
            {
                // timeTick is the time left before the trigger fires, so myTime works out to time
                // since enabling: enabled at 10 with 12 to trigger, at time 15 timeTick is 7 and
                // myTime is 5, which falls in slice 2.
                float timeTick = myTrigger.GetEnableTime() + myTrigger.myTimeToTrigger - Common.Root.Instance.myCurrentTime;
                float myTime = (myTrigger.myTimeToTrigger - timeTick);
                for (int ii = 0; ii < myNumSounds; ++ii)
                {
                    if (mySounds[ii] != null)
                    {
                        // Finished cues are disposed and their slot emptied, so a cue that ends
                        // while its slice is still current is fetched and played again in the same
                        // pass.
                        if (mySounds[ii].IsStopped)
                        {
                            mySounds[ii].Dispose();
                            mySounds[ii] = null;
                        }
                    }

                    if (myTime >= myBreakPoints[ii] && myTime < myBreakPoints[ii + 1])
                    {
                        if (mySounds[ii] == null)
                        {
                            mySounds[ii] = Root.Instance.myAudioManager.GetSound(myCueNames[ii]);
                            mySounds[ii].Play();
                        }
                    }
                    else
                    {
                        if (mySounds[ii] != null)
                        {
                            // Checking IsStopping avoids requesting a stop repeatedly while the
                            // authored stop is still fading out.
                            if (!mySounds[ii].IsStopped && !mySounds[ii].IsStopping)
                            {
                                mySounds[ii].Stop(AudioStopOptions.AsAuthored);
                            }
                        }
                    }
                }
            }
            else
            {
                // Trigger not enabled: stopped cues are released and any still sounding are told
                // to stop as authored.
                for (int ii = 0; ii < myNumSounds; ++ii)
                {
                    if (mySounds[ii] != null)
                    {
                        if (mySounds[ii].IsStopped)
                        {
                            mySounds[ii].Dispose();
                            mySounds[ii] = null;
                        }
                    }

                    if (mySounds[ii] != null)
                    {
                        if (!mySounds[ii].IsStopped && !mySounds[ii].IsStopping)
                        {
                            mySounds[ii].Stop(AudioStopOptions.AsAuthored);
                        }
                    }
                }
            }
            return true;
        }
    }
}
