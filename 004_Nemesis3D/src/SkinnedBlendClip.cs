using System.Collections.Generic;

namespace Nemesis3D
{
    /// <summary>
    /// A set of clips blended by one parameter: clip i is played unblended when the parameter equals myParameters[i].
    /// </summary>
    public class SkinnedBlendClip
    {
        /// <summary>
        /// Parallel to myParameters: entry i of each belongs to the same clip, so both need equal
        /// counts.
        /// </summary>
        public List<SkinnedAnimationClip> myClips = new List<SkinnedAnimationClip>();
        public List<float> myParameters = new List<float>();
    }
}
