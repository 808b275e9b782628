/*
 * Runs a post-processing pass through the renderer's shared post-process object, using a technique
 * name and a secondary texture given at construction.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D.Effects
{
    public class GenericPostEffect : PostEffect
    {
        private Texture2D mySecondarytaget;
        private string myTechniqueName;

        public GenericPostEffect(Texture2D aSecondaryTarget, string aTechniqueName)
        {
            mySecondarytaget = aSecondaryTarget;
            myTechniqueName = aTechniqueName;
        }

        public bool Update(float aElapsedTime)
        {
            return true;
        }


        public void Process(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            // The secondary source is a shared effect parameter, so it has to be set right before
            // each Process call.
            Core.Instance.myRenderer.myPostProcess.postProcessingSecondarySource.SetValue(mySecondarytaget);
            Core.Instance.myRenderer.myPostProcess.Process(aTarget, aSource, myTechniqueName,false);
        }
    }
}
