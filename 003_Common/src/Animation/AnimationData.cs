/*
 * Holds the ordered list of curved look-at key frame data that describes an animated camera.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;

namespace Common.Animation
{
    public class AnimatedCameraData
    {
        public List<CurvedLookAtKeyFrameData> myKeyFrames = new List<CurvedLookAtKeyFrameData>();
    }
}
