/*
 * Holds a list of ScriptKeyFrame entries, which starts empty when the object is created.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common.Animation
{
    public class AnimatedScriptData
    {
        public List<ScriptKeyFrame> myKeyframes = new List<ScriptKeyFrame>();


        public AnimatedScriptData()
        {
        }
    }
}
