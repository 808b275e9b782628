using System;

namespace EuphoriaGame
{
    /**
     * Keeps track of the current levels state.
     */
    [Serializable]
    public struct LevelState
    {
        /// <summary>
        /// The struct is serializable, so renaming or retyping these fields may stop saved states
        /// from loading.
        /// </summary>
        public string LevelID;
        public bool HasCleared;
        public float myMaxTimeOver;
        public int myStarCount;
    }
}
