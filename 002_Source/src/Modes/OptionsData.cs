/*
 * Serializable settings data: display resolution, fullscreen and vsync flags, audio levels and
 * input sensitivities, with field initializers supplying the defaults.
 */
using System;
using Microsoft.Xna.Framework.Content;


namespace EuphoriaGame.Modes
{
    // Just like display modes, but ToString is overridden to fit the format we need
    [Serializable]
    public struct DisplayMode
    {
        public int Width;
        public int Height;

        public override string ToString()
        {
            // Produces text such as 1280x720 for a width of 1280 and a height of 720.
            return Width + "x" + Height;
        }
    }

    // Data Class
    [Serializable]
    public class OptionsData
    {
        public bool myUseFullscreen;

        public int mySelectedGraphicsLevel = -1;
        public float myGamepadSensetivity = 1.0f;
        public float myMouseSensetivity = 0.33f;
        public float myMusicLevel = 0.5f;
        public float mySoundLevel = 0.5f;
        public bool myWaitForVSync;
        public DisplayMode myDisplayMode;

        /// <summary>
        /// Optional lets content files without this element still load, leaving it false.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool myInverseYFlag;

    }
}
