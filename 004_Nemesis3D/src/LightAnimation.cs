using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Nemesis3D
{
    /// <summary>
    /// Keyframes kept sorted by ascending timestamp. Both the binary search and the interpolation
    /// rely on that order.
    /// </summary>
    public class LightAnimation
    {
        public List<LightKeyframe> myKeyFrames = new List<LightKeyframe>();
        /// <summary>
        /// Total Time for the animation. Set this to control length of animation.
        /// </summary>
        public float myTotalTime = 1.0f;
        /// <summary>
        /// Set true if want to start animation at a random point
        /// </summary>
        public bool myUseRandomStart;


        /// <summary>
        /// Add a keyframe for use in the animation system
        /// </summary>
        /// <param name="aKeyFrame">The Keyframe.</param>
        public void AddKeyFrame(LightKeyframe aKeyFrame)
        {
            // Inserts before the first later keyframe. Equal timestamps go after existing ones,
            // and an empty list simply appends.
            for (int i = 0; i < myKeyFrames.Count; i++)
            {
                if (aKeyFrame.myTimeStamp < myKeyFrames[i].myTimeStamp)
                {
                    myKeyFrames.Insert(i, aKeyFrame);
                    return;
                }
            }
            myKeyFrames.Add(aKeyFrame);
        }
        /// <summary>
        /// Gets the next frame based on the passed on animation time.
        /// </summary>
        /// <param name="aTime">Current animation time</param>
        /// <returns>The index of the next keyframe</returns>
        public int GetFrame(float aTime)
        {
            // Negative times are treated as 0. An empty list returns 0, because findIndex(0, -1)
            // stops at once.
            aTime = Math.Max(aTime, 0);
            return findIndex(0, (myKeyFrames.Count - 1), aTime);
        }
        /// <summary>
        /// Gets the next animation frame
        /// </summary>
        /// <param name="aKeyFrame">Keyframe.</param>
        /// <param name="aTime">A current time.</param>
        /// <param name="aDir">Direction of animation</param>
        /// <returns></returns>
        public int GetNewFrame(int aKeyFrame, float aTime, float aDir)
        {
            // Scans from aKeyFrame in the play direction. Forward returns the first frame after
            // aTime, or the last index. Backward returns the first frame before aTime, or 0.
            if (aDir > 0.0f)
            {
                for (int i = aKeyFrame; i < myKeyFrames.Count; i++)
                {
                    if (myKeyFrames[i].myTimeStamp > aTime)
                    {
                        return i;
                    }
                }
                return (myKeyFrames.Count - 1);
            }
            else
            {
                for (int i = aKeyFrame; i >= 0; i--)
                {
                    if (myKeyFrames[i].myTimeStamp < aTime)
                    {
                        return i;
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// FindIndex: a seach tool
        /// </summary>
        /// <param name="aStart">Adjust start</param>
        /// <param name="aEnd">Adjust end</param>
        /// <param name="aFrame">Target Keyframe for animation</param>
        /// <returns>Index in found in frame</returns>
        private int findIndex(int aStart, int aEnd, float aFrame)
        {
            // Binary search over [aStart, aEnd]. It stops when the range shrinks to one index or
            // the bounds cross, and returns aStart.
            if (aStart == aEnd)
            {
                return aStart;
            }
            if (aStart >= aEnd)
            {
                return aStart;
            }

            int middleIndex = (aStart + aEnd) / 2;

            // A frame at or before the target time moves the search right, so it tends toward the
            // first frame later than the time.
            if (myKeyFrames[middleIndex].myTimeStamp <= aFrame)
            {
                return findIndex(middleIndex + 1, aEnd, aFrame);
            }
            else
            {
                return findIndex(aStart, middleIndex - 1, aFrame);
            }
        }
        /// <summary>
        /// Gets a keyframe based on the elapsed animation time and current keyframe index. (Only used for visual effects)
        /// </summary>
        /// <param name="aElapsedTime">Current Elapsed Time.</param>
        /// <param name="aFrame">Index for keyframe</param>
        /// <returns>The keyframe based on the elapsed time</returns>
        public LightKeyframe GetKeyFrameForTime(float aElapsedTime, int aFrame)
        {
            LightKeyframe result;
            int nextFrame = aFrame;

            aElapsedTime = Math.Max(aElapsedTime, 0);

            // Frame 0 has no predecessor to blend from, so it is returned unchanged.
            if (nextFrame == 0)
            {
                return myKeyFrames[nextFrame];
            }

            LightKeyframe oldKeyframe = myKeyFrames[nextFrame - 1];
            LightKeyframe newKeyframe = myKeyFrames[nextFrame];

            // Fraction of the way from the previous frame to this one. For example, frames at 1.0
            // and 3.0 with time 2.5 give 0.75.
            float value = (aElapsedTime - oldKeyframe.myTimeStamp) / (newKeyframe.myTimeStamp - oldKeyframe.myTimeStamp);


            // Clamping holds the end values for times outside the pair rather than extrapolating.
            value = Math.Max(0, Math.Min(1.0f, value));


            // The blended frame belongs to no position in the list, so its timestamp is zeroed.
            result.myTimeStamp = 0;
            result.myColor = (newKeyframe.myColor - oldKeyframe.myColor) * value + oldKeyframe.myColor;
            result.myIntensity =
                       (newKeyframe.myIntensity - oldKeyframe.myIntensity) * value + oldKeyframe.myIntensity;
            result.myLightPositionOffset = (newKeyframe.myLightPositionOffset - oldKeyframe.myLightPositionOffset) * value + oldKeyframe.myLightPositionOffset;
            // Rotations are slerped through quaternions, so the result carries only rotation. Any
            // scale or translation in the offset matrices is dropped.
            result.myLightTransformOffset = Matrix.CreateFromQuaternion(Quaternion.Slerp(Quaternion.CreateFromRotationMatrix(oldKeyframe.myLightTransformOffset), Quaternion.CreateFromRotationMatrix(newKeyframe.myLightTransformOffset), value));

            return result;
        }
        /// <summary>
        /// Updates the keyframe at index
        /// </summary>
        /// <param name="aFrameIndex">Index for the keyframe</param>
        /// <param name="aKeyFrame">Keyframe to replace the old one</param>
        public void UpdateKeyFrame(int aFrameIndex, LightKeyframe aKeyFrame)
        {
            // Remove and re-insert keeps the list sorted. The updated frame may therefore end up
            // at a different index.
            myKeyFrames.RemoveAt(aFrameIndex);
            AddKeyFrame(aKeyFrame);
        }
        /// <summary>
        /// Gets the amount of keyframes
        /// </summary>
        /// <returns>Amount of keyframes</returns>
        public int Count()
        {
            return myKeyFrames.Count;
        }
        /// <summary>
        /// Gets a Keyframe indexed from an index
        /// </summary>
        /// <param name="aIndex">index for the keyframe</param>
        /// <returns>The keyframe</returns>
        public LightKeyframe GetKeyFrame(int aIndex)
        {
            return myKeyFrames[aIndex];
        }

        /// <summary>
        /// Clears all the keyframes from an animation
        /// </summary>
        public void Clear()
        {
            myKeyFrames.Clear();
        }
        /// <summary>
        /// Removes a specific keyframe based on index
        /// </summary>
        /// <param name="aIndex">The index for the keyframe to remove</param>
        public void RemoveKeyFrame(int aIndex)
        {
            myKeyFrames.RemoveAt(aIndex);
        }
    }
}
