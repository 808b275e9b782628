/*
 * Drives a short screen-space post effect around a point. Update animates a size and a strength
 * over a 1.2 s countdown and reports whether the effect is still running. Process projects the
 * point to screen coordinates and passes it, with the size and strength, to the full-screen
 * shader. It then renders the AvatarDeSpawn technique from source to target.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D.Effects
{
    public class AvatarDeSpawnEffect : PostEffect
    {
        private float myEffectSize;
        private Vector3 myEffectPosition;

        private float myEffectTime     = 1.2f;
        private float myEffectStrength = 0.01f;

        public AvatarDeSpawnEffect( Vector3 aPosition)
        {
            // Centers the effect one unit above the given position on the Y axis.
            myEffectPosition = aPosition + new Vector3(0.0f, 1.0f, 0.0f);
        }

        /// <summary>
        /// Grows while the remaining time is at least 0.8 s and shrinks afterwards. Starting from
        /// size 0 and strength 0.01, the first 0.4 s add about 0.43 to size and 0.37 to strength,
        /// and the last 0.8 s remove about 0.40 and 0.33.
        /// </summary>
        public bool Update( float aElapsedTime )
        {
            if (myEffectTime < 0.8f)
            {
                myEffectSize     -= 0.6f * aElapsedTime / 1.2f;
                myEffectStrength -= 0.5f * aElapsedTime / 1.2f;
            }
            else
            {
                myEffectSize     += 1.3f * aElapsedTime / 1.2f;
                myEffectStrength += 1.1f * aElapsedTime / 1.2f;
            }

            myEffectTime -= aElapsedTime;

            // Returns false once the countdown reaches zero, telling the caller the effect has
            // ended.
            if (myEffectTime > 0.0f)
                return true;

            return false;
        }

        public void Process(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            //get screen space
            Vector3 lResultV = Core.Instance.myDefaultViewPort.Project(myEffectPosition, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToProjectionTransformSpace, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToViewSpaceTransform, Matrix.Identity);
            Vector3 lViewV = Vector3.Transform(myEffectPosition, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToViewSpaceTransform);
            Vector3 lResultScreen = Vector3.Transform(lViewV, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToProjectionTransformSpace);
            // Project gives pixel coordinates, so dividing by the source size maps an on-screen
            // point into 0..1. Pixel (640, 360) on a 1280 by 720 source becomes (0.5, 0.5); depth
            // is left unchanged.
            Vector3 lResult = lResultV / new Vector3(aSource.Width, aSource.Height, 1);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["EffectCenter"].SetValue(lResult);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["EffectSize"].SetValue(myEffectSize);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["EffectStrength"].SetValue(myEffectStrength);

            Core.Instance.myRenderer.myPostProcess.Process(aTarget, aSource, "AvatarDeSpawn", false);
           
        }
    }
}
