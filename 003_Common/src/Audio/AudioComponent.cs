/*
 * Chooses sound cue names from forward and backward lists of slices, each tagged with a time
 * percentage. The single-argument overload returns the first slice of the chosen direction. The
 * percentage overload returns the slice whose percentage is nearest, searching the backward list
 * for backward requests or when the forward list is empty.
 */
using System;
using System.Collections.Generic;

namespace Common.Audio
{
    public class AudioComponent
    {
        public string GetSound(bool aIsForwardFlag)
        {
            if (aIsForwardFlag == true)
            {
                return myForwardSounds[0].myCueName;
            }
            return myBackwardSounds[0].myCueName;
        }

        public string GetDefaultSound()
        {
            return myDefaultSound;
        }

        public string GetSound(bool aIsForwardFlag, float aPercentage)
        {
            // Starts above any gap between percentages in 0..1, so the first such slice always
            // replaces it.
            float closestpercentage = 10;//Some value larger than 1
            int closestMatch = -1;
            // NaN makes every distance NaN and every comparison false, so index 0 is preset and
            // the first slice is returned.
            if(float.IsNaN(aPercentage))
            {
                closestMatch = 0;
            }
            if (aIsForwardFlag)
            {
                for (int i = 0; i < myForwardSounds.Count; i++)
                {
                    float distance = Math.Abs(myForwardSounds[i].myTimePercentage - aPercentage);
                    // The strict comparison keeps the earlier slice on a tie. Slices at 0.2 and
                    // 0.8 with 0.6 give distances 0.4 and 0.2, so the second is chosen.
                    if (distance < closestpercentage)
                    {
                        closestpercentage = distance;
                        closestMatch = i;
                    }
                }

                if (myForwardSounds.Count != 0)
                {
                    return myForwardSounds[closestMatch].myCueName;
                }
            }
            
            // Reached for backward requests and for forward requests whose forward list has no
            // slices.
            for (int i = 0; i < myBackwardSounds.Count; i++)
            {
                float distance = Math.Abs(myBackwardSounds[i].myTimePercentage - aPercentage);
                if (distance < closestpercentage)
                {
                    closestpercentage = distance;
                    closestMatch = i;
                }
            }

            if (myBackwardSounds.Count != 0)
            {
                return myBackwardSounds[closestMatch].myCueName;
            }
            // Null when the searched list has no slices.
            return null;
        }

        public List<AudioSlice> myForwardSounds;
        public List<AudioSlice> myBackwardSounds;
        public string myDefaultSound;
    }

    public class AudioSlice
    {
        public float myTimePercentage;
        public string myCueName;
    }
}
