using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Nemesis3D
{
    /// <summary>
    /// The transform of one bone, relative to its parent bone, at one moment of an animation clip.
    /// </summary>
    public class SkinnedKeyFrame
    {
        /// <summary>
        /// Index of the bone this keyframe animates.
        /// </summary>
        [ContentSerializer]
        public int Bone { get; private set; }

        /// <summary>
        /// Time from the start of the clip at which this keyframe applies.
        /// </summary>
        [ContentSerializer]
        public TimeSpan Time { get; private set; }

        /// <summary>
        /// Bone transform relative to the parent bone.
        /// </summary>
        [ContentSerializer]
        public Matrix Transform { get; private set; }

        /// <summary>
        /// Stored as given, with no range check on aBone or aTime. Private setters keep the frame
        /// unchanged after construction, except through the content reader.
        /// </summary>
        public SkinnedKeyFrame(int aBone, TimeSpan aTime, Matrix aTransform)
        {
            Bone = aBone;
            Time = aTime;
            Transform = aTransform;
        }

        /// <summary>
        /// Used by the content reader.
        /// </summary>
        private SkinnedKeyFrame()
        {
        }
    }
}
