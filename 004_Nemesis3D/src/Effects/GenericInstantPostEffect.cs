/*
 * Wraps a single named full-screen technique as a post effect that reports itself as needing
 * processing exactly once. It binds its secondary texture and then runs that technique from source
 * into target through the renderer's shared post-process helper.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D.Effects
{
    public class GenericInstantPostEffect : PostEffect
    {
        Texture2D mySecondarytaget;
        string myTechniqueName;
        bool first;
        public GenericInstantPostEffect(Texture2D aSecondaryTarget, string aTechniqueName)
        {
            mySecondarytaget = aSecondaryTarget;
            myTechniqueName = aTechniqueName;
            first = true;
        }
        /// <summary>
        /// Returns true on the first call only and false on every later call, so the effect counts
        /// as active for exactly one update.
        /// </summary>
        public bool Update(float aElapsedTime)
        {
            if(first)
            {
                first = false;
                return true;
            }
            return false;
        }
        public void Process(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            // The secondary source has to be set before Process, because the technique samples it
            // during that same pass.
            Core.Instance.myRenderer.myPostProcess.postProcessingSecondarySource.SetValue(mySecondarytaget);
            Core.Instance.myRenderer.myPostProcess.Process(aTarget, aSource, myTechniqueName, false);
        }

    }
}
