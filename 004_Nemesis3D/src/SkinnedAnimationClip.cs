using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Nemesis3D
{
    /// <summary>
    /// A named skinned animation: the keyframes of all its bones, sorted by time.
    /// </summary>
    public class SkinnedAnimationClip
    {
        /// <summary>
        /// SkinnedInstance copies this name into each AnimationInstance it creates.
        /// </summary>
        [ContentSerializer]
        public string Name { get; private set; }

        /// <summary>
        /// Total length of the clip.
        /// </summary>
        [ContentSerializer]
        public TimeSpan Length { get; private set; }

        /// <summary>
        /// Keyframes of every bone, sorted by time.
        /// </summary>
        [ContentSerializer]
        public List<SkinnedKeyFrame> Keyframes { get; private set; }

        /// <summary>
        /// Inverse bind pose of the skeleton the clip was made for, one matrix per bone.
        /// </summary>
        [ContentSerializer]
        public List<Matrix> InverseBindPose { get; private set; }

        /// <summary>
        /// The lists are kept by reference, not copied. Keyframes must already be sorted by time,
        /// and InverseBindPose needs one matrix per bone.
        /// </summary>
        public SkinnedAnimationClip(string aName, TimeSpan aLength, List<SkinnedKeyFrame> someKeyframes, List<Matrix> someInverseBindPose)
        {
            Name = aName;
            Length = aLength;
            Keyframes = someKeyframes;
            InverseBindPose = someInverseBindPose;
        }

        /// <summary>
        /// Used by the content reader.
        /// </summary>
        private SkinnedAnimationClip()
        {
        }
    }
}
