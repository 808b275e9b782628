/*
 * Drives a skinned model: it wraps every animation clip and blend clip of a SkinningData in
 * playable instances, feeds them to an AnimationBlender, and on each Update turns the blended
 * local bone transforms into final skinning matrices. Update advances the blender, composes each
 * bone with its parent and the world matrix, moves attached instances to their bones, and only
 * then applies the inverse bind pose in place. BoneTransforms exposes the same myBones array, so
 * readers see whatever stage the last call left it in.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;

using Microsoft.Xna.Framework;
using Nemesis3D;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class SkinnedInstance
    {
        public List<AnimationInstance> myAnimations = new List<AnimationInstance>();

        private Matrix[] myBones;
        private ReadOnlyCollection<Matrix> boneTransforms;
        private SkinningData myModel;

        public List<KeyValuePair<Instance, int>> myAttachedInstances = new List<KeyValuePair<Instance, int>>();

        private AnimationBlender myBlender;

        /// <summary>
        /// Needs at least one animation clip or blend clip, since the blender starts on
        /// myAnimations[0]; plain clips come first in the list, then blend clips, which fixes the
        /// indices PlayAnimation expects.
        /// </summary>
        public SkinnedInstance(SkinningData aModel)
        {
            foreach (var item in aModel.AnimationClips)
            {
                myAnimations.Add(new AnimationInstance(item.Value.Name, item.Value.Length, item.Value.Keyframes, item.Value.InverseBindPose, true));
            }

            foreach (var item in aModel.BlendClips)
            {
                List<AnimationInstance> lAnims = new List<AnimationInstance>();
                for (int i = 0; i < item.myClips.Count; i++)
                {
                    lAnims.Add(new AnimationInstance(item.myClips[i].Name, item.myClips[i].Length, item.myClips[i].Keyframes, item.myClips[i].InverseBindPose, true));
                }

                BlendedAnimationInstance lBlend = new BlendedAnimationInstance(lAnims, item.myParameters);
                myAnimations.Add(lBlend);
            }

            myBlender = new AnimationBlender(myAnimations[0]);

            myBones = new Matrix[aModel.BindPose.Count];

            for (int i = 0; i < myBones.Length; i++)
            {
                myBones[i] = Matrix.Identity;
            }

            // ReadOnlyCollection wraps the array rather than copying it, so later writes to
            // myBones show through BoneTransforms.
            boneTransforms = new ReadOnlyCollection<Matrix>(myBones);
            myModel = aModel;
        }

        /// <summary>
        /// Each call adds another entry and registers the instance with the scene, so attaching the
        /// same instance twice gives two entries.
        /// </summary>
        public void AttachInstance(int aBoneID, Instance aInstance)
        {
            myAttachedInstances.Add(new KeyValuePair<Instance, int>( aInstance, aBoneID));
            Core.Instance.myLogicRenderer.myScene.AddInstance(aInstance, false);
        }

        /// <summary>
        /// Removes only the first matching entry; an instance that is not attached leaves both the
        /// list and the scene untouched.
        /// </summary>
        public void DetachInstance(Instance aInstance)
        {
            for (int i = 0; i < myAttachedInstances.Count; i++)
            {
                if (myAttachedInstances[i].Key == aInstance)
                {
                    myAttachedInstances.RemoveAt(i);
                    Core.Instance.myLogicRenderer.myScene.RemoveInstance(aInstance);

                    return;
                }
            }
        }

        public ReadOnlyCollection<Matrix> BoneTransforms
        {
            get { return boneTransforms; }
        }
        /// <summary>
        /// Walks bones in index order, so each bone's parent index in SkeletonHierarchy must be
        /// lower than its own or a stale parent matrix from the previous frame is used.
        /// </summary>
        private void UpdateWorldTransforms(Matrix aWorldMatrix)
        {
            myBones[0] = myBlender.BoneTransforms[0] * aWorldMatrix;

            for (int bone = 1; bone < myBones.Length; bone++)
            {
                int parentBone = myModel.SkeletonHierarchy[bone];

                myBones[bone] = myBlender.BoneTransforms[bone] * myBones[parentBone];
            }

            // Attached instances are moved here, while myBones still holds world-space bone
            // matrices and not yet the skinning ones.
            for (int i = 0; i < myAttachedInstances.Count; i ++)
            {
                KeyValuePair<Instance, int> lKeyPair = myAttachedInstances[i];

                lKeyPair.Key.Move(ref myBones[myAttachedInstances[i].Value]);
            }
        }

        /// <summary>
        /// The order matters: world transforms must come before UpdateSkinTransforms, which
        /// overwrites the same array.
        /// </summary>
        public void Update(Matrix aWorldMatrix, float aElapsedTime)
        {
            myBlender.Update(TimeSpan.FromSeconds(aElapsedTime), true);

            UpdateWorldTransforms(aWorldMatrix);
            UpdateSkinTransforms();
        }

        public void PlayAnimation(float aStartTime, bool aIsReversedFlag, int aAnimationID, float aParameter, float aScaleFactor)
        {
            myBlender.Play(myAnimations[aAnimationID], aScaleFactor, aParameter, true);
        }

        /// <summary>
        /// Premultiplies each bone in place by its inverse bind pose; calling it again without a
        /// fresh world pass would apply the inverse bind pose twice.
        /// </summary>
        public void UpdateSkinTransforms()
        {
            for (int bone = 0; bone < myBones.Length; bone++)
            {
                myBones[bone] = myModel.InverseBindPose[bone] * myBones[bone];
            }
        }
    }
}
