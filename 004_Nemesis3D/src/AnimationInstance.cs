/*
 * Plays back a skinned animation clip by walking its keyframe list and writing each keyframe's
 * transform into a per-bone matrix array, which BoneTransforms exposes read-only.
 * AnimationInstance advances a time position and wraps or clamps it to the clip length. It then
 * steps a keyframe index forward or backward, depending on the sign of the elapsed time.
 * BlendedAnimationInstance advances several child instances by the same time. For every keyframe
 * it passes, it interpolates that bone between the two children whose blend values bracket a
 * smoothed parameter.
 */
using System;
using System.Collections.Generic;
using Nemesis3DCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.ObjectModel;
using Nemesis3D;

namespace Nemesis3D
{
    /// <summary>
    /// One instance of an animation. Contains the bonematrixes.
    /// </summary>
    public class AnimationInstance : SkinnedAnimationClip
    {
        /// <summary>
        /// Index into Keyframes where UpdateBoneTransforms resumes, so it carries playback progress
        /// from one call to the next.
        /// </summary>
        protected int myCurrentKeyframe = 0;

        protected TimeSpan myCurrentPosition = TimeSpan.Zero;
        /// <summary>
        /// Setting the position rewinds the keyframe index to 0 and runs a zero-length update,
        /// which counts as forward play, so every keyframe from the start up to the new position is
        /// applied again. Bones with no keyframe in that range keep whatever matrix they last held.
        /// </summary>
        public virtual TimeSpan CurrentPosition
        {
            get { return myCurrentPosition; }
            set
            {
                myCurrentPosition = value;
                myCurrentKeyframe = 0;
                Update(TimeSpan.Zero, 0, false);
            }
        }

        /// <summary>
        /// Sized to the maximum bone count rather than the clip's bone count, so every keyframe's
        /// Bone index must be below AnimationBlender.MaxBoneCount.
        /// </summary>
        protected Matrix[] currentBoneTransforms = new Matrix[AnimationBlender.MaxBoneCount];
        /// <summary>
        /// ReadOnlyCollection wraps the array without copying, so readers see each later write into
        /// currentBoneTransforms.
        /// </summary>
        protected ReadOnlyCollection<Matrix> boneTransforms;
        public ReadOnlyCollection<Matrix> BoneTransforms 
        { 
            get { return boneTransforms; } 
        }

        public AnimationInstance(string name, TimeSpan length, List<SkinnedKeyFrame> keyframes, List<Matrix> inverseBindPose, bool aDoUpdate)
            : base(name, length, keyframes, inverseBindPose)
        {
            // Every bone starts at identity, so a bone with no keyframe applied yet still has a
            // usable matrix.
            for (int i = 0 ; i < AnimationBlender.MaxBoneCount ; i++)
                currentBoneTransforms[i] = Matrix.Identity;

            boneTransforms = new ReadOnlyCollection<Matrix>(currentBoneTransforms);

            if(aDoUpdate)
				Update(TimeSpan.Zero, 0, false);
        }

        /// <summary>
        /// Only rewinds time and keyframe index; the bone matrices keep their last values until the
        /// next Update overwrites them.
        /// </summary>
        public virtual void Reset()
        {
            myCurrentPosition = TimeSpan.Zero;
            myCurrentKeyframe = 0;
        }

        public virtual void Update( TimeSpan timeSpan, float aParameter, bool loop )
        {
            myCurrentPosition += timeSpan;

            if ( myCurrentPosition > Length )
            {
                if ( loop )
                {
                    // Removes whole clip lengths: with Length 2 s and a position of 4.5 s the loop
                    // runs twice and leaves 0.5 s.
                    while ( myCurrentPosition > Length )
                        myCurrentPosition -= Length;

                    // The forward walk then replays from the first keyframe up to the wrapped
                    // position.
                    myCurrentKeyframe = 0;
                }
                else
                {
                    myCurrentPosition = Length;
                }
            }
            else if ( myCurrentPosition < TimeSpan.Zero )
            {
                if ( loop )
                {
                    while ( myCurrentPosition < TimeSpan.Zero )
                        myCurrentPosition += Length;

                    // A backward walk after wrapping starts from the last keyframe and steps down
                    // to the wrapped position.
                    myCurrentKeyframe = Keyframes.Count - 1;
                }
                else
                {
                    myCurrentPosition = TimeSpan.Zero;
                }
            }

            // A zero timeSpan counts as forward play.
            UpdateBoneTransforms(timeSpan >= TimeSpan.Zero);
        }

        /// <summary>
        /// Both walks stop at the first keyframe past the position, so keyframes must be in
        /// ascending time order. Forward, with keyframes at 0, 0.1 and 0.2 s, index 0 and position
        /// 0.15 s, the first two are written and the index stops at 2.
        /// </summary>
        protected void UpdateBoneTransforms(bool playingForward)
        {
            if (playingForward)
            {
                while (myCurrentKeyframe < Keyframes.Count)
                {
                    // A finished backward walk leaves the index at -1, so it is moved back onto
                    // the first keyframe.
                    if ( myCurrentKeyframe < 0 )
                        myCurrentKeyframe = 0;
                    SkinnedKeyFrame keyframe = Keyframes[myCurrentKeyframe];

                    // Stop when we've read up to the current time position.
                    if (keyframe.Time > myCurrentPosition)
                        break;

                    // Update the transform matrix for this keyframe.
                    currentBoneTransforms[keyframe.Bone] = keyframe.Transform;

                    // Move to the next keyframe.
                    myCurrentKeyframe++;
                }
            }
            else
            {
                // Backward, each keyframe later than the position is written while stepping down,
                // and the index stops on the first keyframe at or before the position.
                while (myCurrentKeyframe >= 0)
                {
                    // A finished forward walk leaves the index at Keyframes.Count, so it is moved
                    // onto the last keyframe.
                    if ( myCurrentKeyframe >= Keyframes.Count )
                        myCurrentKeyframe = Keyframes.Count - 1;

                    SkinnedKeyFrame keyframe = Keyframes[myCurrentKeyframe];

                    // Stop when we've read up to the current time position.
                    if (keyframe.Time <= myCurrentPosition)
                        break;

                    // Update the transform matrix for this keyframe.
                    currentBoneTransforms[keyframe.Bone] = keyframe.Transform;

                    // Move to the next keyframe.
                    myCurrentKeyframe--;
                }
            }

        }
    }

	/// <summary>
	/// Name, length and keyframe list come from the first child, so that child's keyframe times
	/// decide when each bone's blended matrix is recomputed.
	/// </summary>
	class BlendedAnimationInstance : AnimationInstance
	{
		/// <summary>
		/// These private fields hide the base fields of the same name. This class's Update, setter
		/// and walk use these copies, while base members such as Reset work on the base copies.
		/// </summary>
		int myCurrentKeyframe = 0;
		TimeSpan myCurrentPosition = TimeSpan.Zero;
		float myCurrentParameter;

		List<AnimationInstance> myAnimationInstances;
		public override TimeSpan CurrentPosition
		{
			get { return myCurrentPosition; }
			set
			{
				myCurrentPosition = value;
				myCurrentKeyframe = 0;
				Update(TimeSpan.Zero, myCurrentParameter, false);
			}
		}

		/// <summary>
		/// Blend value for each child, matched by index with myAnimationInstances; BlendMatrixes
		/// scans it in order, so the values are expected to ascend.
		/// </summary>
		List<float> myParameterValues;

		/// <summary>
		/// Indexing element 0 throws when the list is empty. Both lists are stored as given, not
		/// copied.
		/// </summary>
		public BlendedAnimationInstance(List<AnimationInstance> someAnimationInstances, List<float> someBlendValues)
			: base(someAnimationInstances[0].Name, someAnimationInstances[0].Length, someAnimationInstances[0].Keyframes, someAnimationInstances[0].InverseBindPose, false)
		{
			myParameterValues = someBlendValues;
			myAnimationInstances = someAnimationInstances;
			myCurrentParameter = 0;

			for (int i = 0; i < AnimationBlender.MaxBoneCount; i++)
				currentBoneTransforms[i] = Matrix.Identity;

			boneTransforms = new ReadOnlyCollection<Matrix>(currentBoneTransforms);
			// The base constructor was told not to update, so the first pose is built here, after
			// the children and blend values that BlendMatrixes reads have been set.
			Update(TimeSpan.Zero, 0, false);
		}

		public override void Reset()
		{
			// base.Reset clears the hidden base copies, and the next two lines clear this class's
			// own.
			base.Reset();
			myCurrentPosition = TimeSpan.Zero;
			myCurrentKeyframe = 0;
		}
		public override void Update(TimeSpan timeSpan, float aParameter, bool loop)
		{
			// Children are advanced first so their BoneTransforms are current when BlendMatrixes
			// reads them below.
			for (int i = 0; i < myAnimationInstances.Count; i++)
			{
				myAnimationInstances[i].Update(timeSpan, aParameter, loop);
			}

			myCurrentPosition += timeSpan;

			if (myCurrentPosition > Length)
			{
				if (loop)
				{
					while (myCurrentPosition > Length)
						myCurrentPosition -= Length;

					myCurrentKeyframe = 0;
				}
				else
				{
					myCurrentPosition = Length;
				}
			}
			else if (myCurrentPosition < TimeSpan.Zero)
			{
				if (loop)
				{
					while (myCurrentPosition < TimeSpan.Zero)
						myCurrentPosition += Length;

					myCurrentKeyframe = Keyframes.Count - 1;
				}
				else
				{
					myCurrentPosition = TimeSpan.Zero;
				}
			}
			// Moves the smoothed parameter toward aParameter by 2.5 times the elapsed seconds: at
			// 1/60 s per frame that is about 0.042 of the remaining gap. A zero step, as from the
			// CurrentPosition setter, leaves it unchanged.
			myCurrentParameter = MathHelper.Lerp(myCurrentParameter, aParameter, Math.Abs((float)timeSpan.TotalSeconds * 2.5f));
			UpdateBoneTransforms(timeSpan >= TimeSpan.Zero, myCurrentParameter);
		}

        /// <summary>
        /// Slerps the rotations and lerps the translations, then rebuilds a matrix as rotation
        /// followed by translation, so any scale in the inputs is not carried over.
        /// </summary>
        Matrix MatrixLerp(Matrix aFrom, Matrix aTo, float aLerpVal)
        {
            Quaternion lFromQ = Quaternion.CreateFromRotationMatrix(aFrom);
            Quaternion lToQ = Quaternion.CreateFromRotationMatrix(aTo);
            Quaternion lResultQ;
            Quaternion.Slerp(ref lFromQ, ref lToQ, aLerpVal, out lResultQ);

            Vector3 lFromV = aFrom.Translation;
            Vector3 lToV = aTo.Translation;
            Vector3 lResultV;
            Vector3.Lerp(ref lFromV, ref lToV, aLerpVal, out lResultV);

            return (Matrix.CreateFromQuaternion(lResultQ) * Matrix.CreateTranslation(lResultV));

        }

        /// <summary>
        /// Reads the bone of the keyframe at myCurrentKeyframe. With blend values 0, 1 and 2 and a
        /// parameter of 1.5, the match is at index 2 and s is (1.5 - 1) / 1 = 0.5, so children 1
        /// and 2 are mixed half and half. At or below the first value, child 0 is returned; above
        /// the last, the last child is returned.
        /// </summary>
        Matrix BlendMatrixes(int aCurrentKeyFrame, float aParameter)
        {
            // Update the transform matrix for this keyframe.

            SkinnedKeyFrame keyframe = Keyframes[myCurrentKeyframe];
            for (int i = 0; i < myParameterValues.Count; ++i)
            {
                if (aParameter <= myParameterValues[i])
                {
                    if (i == 0)
                    {
                        return myAnimationInstances[0].BoneTransforms[keyframe.Bone];
                    }
                    float swid = myParameterValues[i] - myParameterValues[i - 1];

                    float s = (aParameter - myParameterValues[(i - 1)]) / swid;

                    return MatrixLerp(myAnimationInstances[(i - 1)].BoneTransforms[keyframe.Bone], myAnimationInstances[i].BoneTransforms[keyframe.Bone], s);
                }
            }

            return myAnimationInstances[myAnimationInstances.Count - 1].BoneTransforms[keyframe.Bone];
        }
		/// <summary>
		/// Same walk as the base version, but each keyframe's bone gets a blended matrix from the
		/// children; the keyframe only decides which bone changes and when.
		/// </summary>
		protected void UpdateBoneTransforms(bool playingForward, float aParameter)
		{
			if (playingForward)
			{
				while (myCurrentKeyframe < Keyframes.Count)
				{
					if (myCurrentKeyframe < 0)
						myCurrentKeyframe = 0;
					SkinnedKeyFrame keyframe = Keyframes[myCurrentKeyframe];

					// Stop when we've read up to the current time position.
					if (keyframe.Time > myCurrentPosition)
						break;

					currentBoneTransforms[keyframe.Bone] = BlendMatrixes(myCurrentKeyframe, aParameter);

					// Move to the next keyframe.
					myCurrentKeyframe++;
				}
			}
			else
			{
				while (myCurrentKeyframe >= 0)
				{
					if (myCurrentKeyframe >= Keyframes.Count)
						myCurrentKeyframe = Keyframes.Count - 1;
					
					SkinnedKeyFrame keyframe = Keyframes[myCurrentKeyframe];

					// Stop when we've read up to the current time position.
					if (keyframe.Time <= myCurrentPosition)
						break;

					// Update the transform matrix for this keyframe.
					currentBoneTransforms[keyframe.Bone] = BlendMatrixes(myCurrentKeyframe, aParameter);
                    
					// Move to the next keyframe.
					myCurrentKeyframe--;
				}
			}
		}

	}
}
