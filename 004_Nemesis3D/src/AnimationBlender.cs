/*
 * Plays a queue of animations ordered oldest to newest and cross-fades between them. Each queued
 * animation has a scale factor, a parameter and a loop flag kept in parallel lists. myBlendTimes
 * holds one fewer entry, because entry k-1 times the fade into animation k. Update advances every
 * animation and every fade timer, then drops each animation whose fade-out has finished. It then
 * either copies the lone remaining pose or chains blends from the oldest pose to the newest into
 * currentBoneMatrixes. Play either retunes the newest animation, moves an already queued one a
 * slot later, or appends a reset animation.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
#endregion

namespace Nemesis3D
{
    /// <summary>
    /// Supports blending between a set of animations.
    /// </summary>
    public class AnimationBlender
    {
        /// <summary>
        /// Store the current bone transform matrices.
        /// </summary>
        private ReadOnlyCollection<Matrix> boneTransforms;
        /// <summary>
        /// Wraps currentBoneMatrixes once, in the constructor, so callers see every Update's result
        /// through the same collection without any new allocation.
        /// </summary>
        public ReadOnlyCollection<Matrix> BoneTransforms
        {
            get { return boneTransforms; }
        }

        /// <summary>
        /// Maximum number of bones.
        /// </summary>
        public static int MaxBoneCount = 72;

        /// <summary>
        /// Store a combined bone matrix.
        /// </summary>
        private Matrix[] currentBoneMatrixes = new Matrix[MaxBoneCount];

        /// <summary>
        /// The animations blend together data
        /// </summary>
        private List<AnimationInstance> myTargetAnimations = new List<AnimationInstance>();
        /// <summary>
        /// Entry k-1 is the time spent fading into myTargetAnimations[k], which is why this list
        /// stays one shorter than the other four.
        /// </summary>
        private List<TimeSpan> myBlendTimes = new List<TimeSpan>();
        private List<float> myScaleFactors = new List<float>();
        private List<float> myParameters = new List<float>();
        private List<bool> myLoopFlags = new List<bool>();
        /// <summary>
        /// Length of every fade, 300 ms; a fade weight is its timer divided by this, so 150 ms
        /// gives 0.5.
        /// </summary>
        private TimeSpan blendTotalTime = new TimeSpan(0, 0, 0, 0, 300);

        /// <summary>
        /// Constructor.
        /// </summary>
        public AnimationBlender(AnimationInstance startingAnimation)
        {
            // The first animation has no fade timer because there is nothing to fade from; it
            // starts at scale 1, parameter 0 and looping.
            myTargetAnimations.Add(startingAnimation);
            myScaleFactors.Add(1.0f);
            myParameters.Add(0.0f);
            myLoopFlags.Add(true);
            boneTransforms = new ReadOnlyCollection<Matrix>(currentBoneMatrixes);
        }

        /// <summary>
        /// Blends this animation with the other animation
        /// </summary>
        private void BlendAnimation(ReadOnlyCollection<Matrix> someBaseBone, int aBlendID)
        {
            ReadOnlyCollection<Matrix> next = myTargetAnimations[aBlendID].BoneTransforms;
            // Weight toward animation aBlendID, for example 60 ms / 300 ms = 0.2. Update removes
            // fades past 300 ms before blending, so the weight stays between 0 and 1.
            float blend = (float)(myBlendTimes[aBlendID - 1].TotalSeconds / blendTotalTime.TotalSeconds);
            // Walks all MaxBoneCount slots, so every queued animation's BoneTransforms must hold
            // at least that many matrices or the indexing throws.
            for (int i = 0; i < currentBoneMatrixes.Length; i++)
            {
                // Rotation is slerped and translation lerped separately, so the rebuilt matrix
                // carries only rotation and translation.
                Quaternion first = Quaternion.CreateFromRotationMatrix(someBaseBone[i]), second = Quaternion.CreateFromRotationMatrix(next[i]), output;
                Quaternion.Slerp(ref first, ref second, blend, out output);
                Vector3 firstV = someBaseBone[i].Translation, secondV = next[i].Translation, outV;
                Vector3.Lerp(ref firstV, ref secondV, blend, out outV);
                currentBoneMatrixes[i] = Matrix.CreateFromQuaternion(output) * Matrix.CreateTranslation(outV);
            }

            // Chains the fades: with three animations, the call with 1 blends 0 into 1, then
            // recurses with 2 to blend that result into 2, and stops because 2 is not below the
            // timer count of 2. Reading the base from currentBoneMatrixes while writing it works
            // because each bone is read before it is overwritten.
            if (aBlendID < myBlendTimes.Count)
            {
                BlendAnimation(new ReadOnlyCollection<Matrix>(this.currentBoneMatrixes), aBlendID + 1);
            }
        }

        /// <summary>
        /// Update the animator
        /// </summary>
        public void Update(TimeSpan elapsedAnimationTime, bool loop)
        {
            for (int i = 0; i < myTargetAnimations.Count; ++i)
            {
                // Each animation advances by the elapsed time times its own scale, so 16 ms at
                // scale 0.5 advances it 8 ms.
                myTargetAnimations[i].Update(TimeSpan.FromMilliseconds(elapsedAnimationTime.TotalMilliseconds * myScaleFactors[i]), myParameters[i], myLoopFlags[i]);
            }

            for (int i = 0; i < myBlendTimes.Count; ++i)
            {
                // Fade timers always grow by the size of the step, so fades still finish while
                // playing backwards.
                if (elapsedAnimationTime.TotalSeconds >= 0)
                {
                    myBlendTimes[i] += elapsedAnimationTime;
                }
                else
                {
                    myBlendTimes[i] -= elapsedAnimationTime;
                }
            }

            // Scans from the newest fade back; the first one past 300 ms has fully replaced
            // everything older. Entries 0..i are therefore cut from all five lists together,
            // keeping them aligned, and i = -1 ends the scan. With timers [350, 100] ms, index 0
            // is removed, leaving two animations and one timer.
            for (int i = myBlendTimes.Count - 1; i >= 0; --i)
            {
                if (myBlendTimes[i].TotalSeconds > blendTotalTime.TotalSeconds)
                {
                    myTargetAnimations.RemoveRange(0, i + 1);
                    myBlendTimes.RemoveRange(0, i + 1);
                    myScaleFactors.RemoveRange(0, i + 1);
                    myParameters.RemoveRange(0, i + 1);
                    myLoopFlags.RemoveRange(0, i + 1);
                    i = -1;
                }
            }

            // With no fade running the pose is copied straight from the only animation.
            if (myTargetAnimations.Count == 1)
            {
                for (int j = 0; j < currentBoneMatrixes.Length; j++)
                {
                    currentBoneMatrixes[j] = myTargetAnimations[0].BoneTransforms[j];
                }
                return;
            }

            ReadOnlyCollection<Matrix> first = myTargetAnimations[0].BoneTransforms;
            BlendAnimation(first, 1);
        }


        /// <summary>
        /// Starts blending to the given animation. A new animation is reset
        /// before it is played.
        /// </summary>
        /// <param name="nextAnimation">The animation to start playing.</param>
        public void Play(AnimationInstance nextAnimation, float aScaleFactor, float aParameter, bool aLoopingFlag)
        {
            // Replaying the newest animation does not reset it: its scale moves 30% toward the new
            // value (1.0 toward 2.0 gives 1.3), the parameter is replaced, and the loop flag is
            // kept.
            if (myTargetAnimations[myTargetAnimations.Count - 1] == nextAnimation)
            {
                myScaleFactors[myScaleFactors.Count - 1] = MathHelper.Lerp(myScaleFactors[myScaleFactors.Count - 1], aScaleFactor, 0.3f);
                myParameters[myParameters.Count - 1] = aParameter;
            }
            else
            {
                // An older queued copy is swapped with its successor instead of being added twice.
                for (int i = myTargetAnimations.Count - 2; i >= 0; --i)
                {
                    if (myTargetAnimations[i] == nextAnimation)
                    {
                        AnimationInstance tempAnimation = myTargetAnimations[i];
                        bool tempLoopFlag = myLoopFlags[i];
                        float tempScale = myScaleFactors[i];
                        float tempParameter = myParameters[i];

                        myTargetAnimations[i] = myTargetAnimations[i + 1];
                        myLoopFlags[i] = myLoopFlags[i + 1];
                        myScaleFactors[i] = myScaleFactors[i + 1];
                        myParameters[i] = myParameters[i + 1];

                        myTargetAnimations[i + 1] = tempAnimation;
                        myLoopFlags[i + 1] = tempLoopFlag;
                        myScaleFactors[i + 1] = tempScale;
                        myParameters[i + 1] = tempParameter;

                        // Reversing the timer keeps the pose continuous: at 100 ms the mix was 2/3
                        // requested animation, and after the swap 200/300 gives the same 2/3.
                        myBlendTimes[i] = blendTotalTime - myBlendTimes[i];
                        return;
                    }
                }

                // A newly added animation restarts and enters with a zero timer, so it begins at
                // weight 0.
                nextAnimation.Reset();

                myBlendTimes.Add(TimeSpan.Zero);
                myTargetAnimations.Add(nextAnimation);
                myScaleFactors.Add(aScaleFactor);
                myParameters.Add(aParameter);
                myLoopFlags.Add(aLoopingFlag);
            }
        }

        /// <summary>
        /// Gets or sets the current play position.
        /// </summary>
        public TimeSpan CurrentPosition
        {
            get
            {
                // Position and Length always refer to the newest animation in the queue.
                return myTargetAnimations[myTargetAnimations.Count - 1].CurrentPosition;
            }
            set
            {
                myTargetAnimations[myTargetAnimations.Count - 1].CurrentPosition = value;
            }
        }

        /// <summary>
        /// Gets the length of the current animation.
        /// </summary>
        public TimeSpan Length
        {
            get
            {
                return myTargetAnimations[myTargetAnimations.Count - 1].Length;
            }
        }
    }
}
