/*
 * Cycles through a list of textures at a fixed frame rate, looping back to the first texture.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EuphoriaGame.ImageSystem
{
    class ImageAnimation
    {
        /// <summary>
        /// Holds the caller's list itself, so later changes to that list show here.
        /// </summary>
        private List<Texture2D> myTextures; 
        private float myImageSwitchTime;
        private float myElapsedTime;
        private int myCurrentImage;

        public ImageAnimation(int aFPS, List<Texture2D> someTextures)
        {
            myImageSwitchTime = 1f / aFPS;
            myTextures = someTextures;
        }

        public void Play()
        {
            myElapsedTime = 0f;
            myCurrentImage = 0;
        }
        public void Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;
            // The frame is the number of whole switch intervals elapsed, wrapped by the texture
            // count. At 10 FPS, 0.35 s gives 3, which wraps to 0 with 3 textures. An aFPS of 0
            // makes the switch time infinite in float math, so the first texture stays.
            myCurrentImage = (int)(myElapsedTime / myImageSwitchTime) % myTextures.Count;
        }
        public Texture2D GetTexture()
        {
            return myTextures[myCurrentImage];
        }
    }
}
