/*
 * Holds an ordered list of cinematic clip data.
 */
namespace Common.Animation
{
    using System.Collections.Generic;

    public class CinematicContainer
    {
        public List<CinematicClipData> myClips = new List<CinematicClipData>();
    }
}
