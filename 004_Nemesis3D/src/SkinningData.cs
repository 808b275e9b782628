using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Nemesis3D
{
    /// <summary>
    /// The skeleton and animations of a skinned model.
    /// </summary>
    public class SkinningData
    {
        /// <summary>
        /// Animation clips by name.
        /// </summary>
        [ContentSerializer]
        public Dictionary<string, SkinnedAnimationClip> AnimationClips { get; private set; }

        /// <summary>
        /// Clips that are blended together by a parameter.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<SkinnedBlendClip> BlendClips { get; private set; }

        /// <summary>
        /// Bind pose of every bone, relative to its parent bone.
        /// </summary>
        [ContentSerializer]
        public List<Matrix> BindPose { get; private set; }

        /// <summary>
        /// Transforms from model space to the local space of every bone.
        /// </summary>
        [ContentSerializer]
        public List<Matrix> InverseBindPose { get; private set; }

        /// <summary>
        /// Index of the parent bone of every bone; bones are ordered so parents come before their children.
        /// </summary>
        [ContentSerializer]
        public List<int> SkeletonHierarchy { get; private set; }

        /// <summary>
        /// Used by the content reader.
        /// </summary>
        private SkinningData()
        {
            // Since BlendClips is optional in content, this empty list stands when it is absent.
            // SkinnedInstance iterates it without a null check. BindPose, InverseBindPose and
            // SkeletonHierarchy are read with the same bone index, so they need equal lengths.
            BlendClips = new List<SkinnedBlendClip>();
        }
    }
}
