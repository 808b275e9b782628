/*
 * Composes one on-screen image from three sets of animations: texture frames, position and color.
 * Each set has an index for the animation currently shown. Update advances every animation in
 * every set, not only the current ones. Render draws the current texture at the current position
 * through the debug renderer, sized to the texture in pixels and tinted by the current color. Each
 * Play method restarts one animation and makes it current.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace EuphoriaGame.ImageSystem
{
    class Image
    {
        private List<PositionAniamtion> myPositionAnims = new List<PositionAniamtion>();
        private List<ImageAnimation> myImageAnim = new List<ImageAnimation>();
        private List<ColorAniamtion> myColorAnim = new List<ColorAniamtion>();

        private int myCurrentImageAnim;
        private int myCurrentPositionAnim;
        private int myCurrentColorAnim;

        private void Update(float aElapsedTime)
        {
            for (int i = 0; i < myPositionAnims.Count; i++)
            {
                myPositionAnims[i].Update(aElapsedTime);
            }
            for (int i = 0; i < myColorAnim.Count; i++)
            {
                myColorAnim[i].Update(aElapsedTime);
            }
            for (int i = 0; i < myImageAnim.Count; i++)
            {
                myImageAnim[i].Update(aElapsedTime);
            }
        }
        private void Render()
        {
            // Each list must hold an entry at its current index, and every index starts at 0.
            Texture2D tex = myImageAnim[myCurrentImageAnim].GetTexture();
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaque(
                myPositionAnims[myCurrentPositionAnim].GetPosition(),
                new Vector2(tex.Width, tex.Height),
                tex,
                myColorAnim[myCurrentColorAnim].GetColor());
             
        }

        /// <summary>
        /// The index is set after Play, so the animation starts from its first frame when it is
        /// next rendered.
        /// </summary>
        private void PlayImageAnim(int aIndex)
        {
            myImageAnim[aIndex].Play();
            myCurrentImageAnim = aIndex;
        }
        private void PlayColorAnim(int aIndex)
        {
            myColorAnim[aIndex].Play();
            myCurrentColorAnim = aIndex;
        }
        private void PlayPositionAnim(int aIndex)
        {
            myPositionAnims[aIndex].Play();
            myCurrentPositionAnim = aIndex;
        }
    }
}
