/*
 * Tracks playback of one LightAnimation: a clock, the index of the current keyframe and the
 * keyframe sampled at that time, which the getters read. The constructor takes the first sample
 * from the start time. Update advances the clock, wraps or clamps it to the range 0..myTotalTime,
 * and samples again through GetNewFrame and GetKeyFrameForTime. When the reversed flag is set,
 * sampling uses myTotalTime minus the clock, so a forward-running clock plays the keyframes
 * backwards. A negative start time leaves the instance stopped at time 0 until a PlayAnimation
 * overload is called.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class LightAnimationInstance
    {
        /// <summary>
        /// Index of the keyframe found at the last sampling, passed back to GetNewFrame and
        /// GetKeyFrameForTime as the place to search from.
        /// </summary>
        private int myCurrentKeyFrame = 0;
        /// <summary>
        /// Keyframe that all four getters read; it changes only when the time is sampled again.
        /// </summary>
        private LightKeyframe myKeyFrame;
        /// <summary>
        /// Playback clock in the same units as myAnimation.myTotalTime; Update keeps it between 0
        /// and myTotalTime.
        /// </summary>
        private float myElapsedTime = 0.0f;
        private bool myIsPlaying = true;
        private bool myIsLooping = true;
        private LightAnimation myAnimation;
        /// <summary>
        /// Start time that ResetTime uses when random start is off; a negative value means the
        /// light starts stopped.
        /// </summary>
        public float myStartTime;
        /// <summary>
        /// When true, keyframes are looked up at myTotalTime minus the clock. PlayAnimation sets
        /// it, and LightInstance.ReverseAniamtion copies it in.
        /// </summary>
        public bool myReversedAnimationFlag;

        /// <summary>
        /// Resets the elapsed time to a random or the configured start time. Call this method after creation.
        /// </summary>
        public void ResetTime()
        {
            // Looping is turned back on here because a negative start time clears it.
            this.myIsLooping = true;
            if (myAnimation.myUseRandomStart)
            {
                // NextDouble is in [0, 1), so the start falls in [0, myTotalTime); for example
                // 0.25 * 8 gives 2.
                myElapsedTime = ((float)Core.Instance.myRandom.NextDouble()) * myAnimation.myTotalTime;
            }
            else
            {
                myElapsedTime = myStartTime;
                // A negative start stops playback at time 0 with looping off and samples keyframe
                // 0, so the getters show the first frame.
                if (myStartTime < 0f)
                {
                    this.myIsPlaying = false;
                    this.myElapsedTime = 0f;
                    this.myIsLooping = false;
                    myCurrentKeyFrame = 0;
                    myKeyFrame = myAnimation.GetKeyFrameForTime(myElapsedTime, myCurrentKeyFrame);
                }
            }
        }

        #region Constructor

        public LightAnimationInstance(LightAnimation aAnimation, float aStartTime)
        {
            myAnimation = aAnimation;
            // Removes the first of two neighbouring keyframes that share a time stamp. This
            // changes the list inside the LightAnimation object that was passed in.
            for (int i = 0; i < myAnimation.myKeyFrames.Count - 1; i++)
            {
                if (myAnimation.myKeyFrames[i].myTimeStamp == myAnimation.myKeyFrames[i + 1].myTimeStamp)
                    myAnimation.myKeyFrames.RemoveAt(i);
            }

            myStartTime = aStartTime;
            myElapsedTime = myStartTime;
            // For example, aStartTime -1 leaves the clock at 0 with playback and looping off.
            if (aStartTime < 0f)
            {
                this.myIsPlaying = false;
                this.myIsLooping = false;
                myElapsedTime = 0f;
            }
            // Reversed sampling: with myTotalTime 10 and a clock of 3, the keyframe at time 7 is
            // used.
            if (myReversedAnimationFlag)
            {
                myCurrentKeyFrame = myAnimation.GetFrame(myAnimation.myTotalTime - myElapsedTime);
                myKeyFrame = myAnimation.GetKeyFrameForTime(myAnimation.myTotalTime - myElapsedTime, myCurrentKeyFrame);
            }
            else
            {
                myCurrentKeyFrame = myAnimation.GetFrame(myElapsedTime);
                myKeyFrame = myAnimation.GetKeyFrameForTime(myElapsedTime, myCurrentKeyFrame);
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Restarts at the given time and direction and samples at once. It does not change
        /// myIsLooping, so an instance stopped by a negative start plays through once and stays at
        /// myTotalTime.
        /// </summary>
        public void PlayAnimation(float aStartTime, bool aIsReversedFlag)
        {
            myIsPlaying = true;
            myElapsedTime = aStartTime;
            myCurrentKeyFrame = myAnimation.GetFrame(myElapsedTime);
            myReversedAnimationFlag = aIsReversedFlag;
            if (myReversedAnimationFlag)
            {
                myCurrentKeyFrame = myAnimation.GetFrame(myAnimation.myTotalTime - myElapsedTime);
                myKeyFrame = myAnimation.GetKeyFrameForTime(myAnimation.myTotalTime - myElapsedTime, myCurrentKeyFrame);
            }
            else
            {
                myCurrentKeyFrame = myAnimation.GetFrame(myElapsedTime);
                myKeyFrame = myAnimation.GetKeyFrameForTime(myElapsedTime, myCurrentKeyFrame);
            }
        }
        /// <summary>
        /// Rewinds the clock and the keyframe index without sampling, so the getters return the old
        /// keyframe until the next Update.
        /// </summary>
        public void PlayAnimation()
        {
            myIsPlaying = true;
            myElapsedTime = 0f;
            myCurrentKeyFrame = 0;
        }

        public void Update(float aElapsedTime)
        {
            if (myIsPlaying)
            {
                this.myElapsedTime += aElapsedTime;
                // A loop rather than one subtraction, so a step longer than the whole animation
                // still wraps. For example, with total 4, clock 3.5 and step 9: 12.5, then 8.5,
                // 4.5 and 0.5. Without looping, the clock is clamped to myTotalTime, which ends
                // the loop.
                while (this.myElapsedTime > myAnimation.myTotalTime)
                {
                    if (!this.myIsLooping)
                    {
                        this.myElapsedTime = myAnimation.myTotalTime;
                    }
                    else
                    {
                        this.myElapsedTime -= myAnimation.myTotalTime;
                        myCurrentKeyFrame = myAnimation.GetFrame(myElapsedTime);
                    }
                }
                // Only a negative step can reach this. Without looping, playback stops at 0; with
                // looping, myTotalTime is added until the clock is back in range.
                while (this.myElapsedTime < 0f)
                {
                    if (!this.myIsLooping)
                    {
                        this.myIsPlaying = false;
                        this.myElapsedTime = 0f;
                    }
                    else
                    {
                        this.myElapsedTime += myAnimation.myTotalTime;
                        myCurrentKeyFrame = myAnimation.GetFrame(myElapsedTime);
                    }
                }
                // GetNewFrame gets the previous index, the sample time and the step;
                // GetKeyFrameForTime then builds the keyframe for that index.
                if (myReversedAnimationFlag)
                {
                    myCurrentKeyFrame = myAnimation.GetNewFrame(myCurrentKeyFrame, myAnimation.myTotalTime - myElapsedTime, aElapsedTime);
                    myKeyFrame = myAnimation.GetKeyFrameForTime(myAnimation.myTotalTime - myElapsedTime, myCurrentKeyFrame);
                }
                else
                {
                    myCurrentKeyFrame = myAnimation.GetNewFrame(myCurrentKeyFrame, myElapsedTime, aElapsedTime);
                    myKeyFrame = myAnimation.GetKeyFrameForTime(myElapsedTime, myCurrentKeyFrame);
                }
            }
        }

        public float GetIntensity()
        {
            return myKeyFrame.myIntensity;
        }

        public Vector4 GetColor()
        {
            return myKeyFrame.myColor;
        }

        public Matrix GetLightOrientationOffset()
        {
            return myKeyFrame.myLightTransformOffset;
        }

        public Vector3 GetLightPositionOffset()
        {
            return myKeyFrame.myLightPositionOffset;
        }

        /// <summary>
        /// Uses LINQ Count() over myAnimation itself, so the result is true when enumerating the
        /// animation yields at least one element.
        /// </summary>
        public bool ContainsFrames()
        {
            if (myAnimation.Count() > 0)
                return true;
            return false;
        }

        #endregion
    }
}
