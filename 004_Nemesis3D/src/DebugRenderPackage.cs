/*
 * Collects debug drawing requests for one frame: lines, models, and images and text split into six
 * categories. Each image or text category is an array of three lists. The constructor creates
 * every list up front, so callers can add to index 0, 1 or 2 without null checks. Clear empties
 * all of them in place so the same lists are reused next frame.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public class DebugRenderPackage
    {
        public List<DebugLine> myDebugLines = new List<DebugLine>();
        public List<DebugModel> myDebugModels = new List<DebugModel>();

        public List<ImageToRender>[] myImagesToRenderOpaque = new List<ImageToRender>[3];
        public List<ImageToRender>[] myImagesToRenderAlpha = new List<ImageToRender>[3];
        public List<ImageToRender>[] myImagesToRenderAdd = new List<ImageToRender>[3];
        public List<ImageToRender>[] myImagesToRenderAlphaNoPremul = new List<ImageToRender>[3];
        public List<TextToRender>[] myTextToRender = new List<TextToRender>[3];
        public List<TextToRender>[] myAddidativeTextToRender = new List<TextToRender>[3];

        public DebugRenderPackage()
        {
            for (int i = 0; i < 3; i++)
            {
                myImagesToRenderOpaque[i] = new List<ImageToRender>();
                myImagesToRenderAlpha[i] = new List<ImageToRender>();
                myImagesToRenderAdd[i] = new List<ImageToRender>();
                myImagesToRenderAlphaNoPremul[i] = new List<ImageToRender>();
                myTextToRender[i] = new List<TextToRender>();
                myAddidativeTextToRender[i] = new List<TextToRender>();
            }
        }

        /// <summary>
        /// Empties each list rather than replacing it, so a reference to one of these lists taken
        /// earlier still points at the live, now empty, list.
        /// </summary>
        public void Clear()
        {
            myDebugLines.Clear();
            myDebugModels.Clear();

            for (int i = 0; i < 3; i++)
            {
                myImagesToRenderOpaque[i].Clear();
                myImagesToRenderAlpha[i].Clear();
                myImagesToRenderAdd[i].Clear();
                myImagesToRenderAlphaNoPremul[i].Clear();
                myTextToRender[i].Clear();
                myAddidativeTextToRender[i].Clear();
            }
        }
    }
}
