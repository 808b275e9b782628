/*
 * Data holders that pair lists of entity names with the AudioComponent whose cues they use.
 */
using System.Collections.Generic;

namespace Common.Audio
{
    public class AudioBindingList
    {
        public List<AudioBinding> myBindings;
    }

    public class AudioBinding
    {
        public List<string> myEntities;
        public AudioComponent myAudio;
    }
}
