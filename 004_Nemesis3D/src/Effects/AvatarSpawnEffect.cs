/*
 * Drives a short full-screen distortion centred one unit above the spawn position: Update ramps
 * size and strength over a fixed 1.2 second lifetime and reports whether it is still alive, and
 * Process projects that point with the current render camera and runs the AvatarSpawn technique.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Nemesis3D.Effects
{
    public class AvatarSpawnEffect : PostEffect
    {
        private float myEffectSize;
        private Vector3 myEffectPosition;
        private float myEffectTime = 1.2f;
        private float myEffectStrength = 0.01f;

        public AvatarSpawnEffect(Vector3 aPosition)
        {
            this.myEffectPosition = aPosition + new Vector3(0, 1, 0);
        }

        /// <summary>
        /// For the first 0.4 s size grows at 1.3/1.2 and strength at 1.1/1.2 per second, then they
        /// shrink at 0.6/1.2 and 0.5/1.2. The phase is picked before time is subtracted, so a frame
        /// crossing 0.8 uses the growth rates throughout. With exact steps size peaks near 0.433
        /// and ends near 0.033, and strength goes 0.01, 0.377, 0.043. Returns false once time
        /// reaches zero.
        /// </summary>
        public bool Update(float aElapsedTime)
        {
            if (myEffectTime < 0.8f)
            {
                myEffectSize -= 0.6f * aElapsedTime / 1.2f;
                myEffectStrength -= 0.5f * aElapsedTime / 1.2f;
            }
            else
            {
                myEffectSize += 1.3f * aElapsedTime / 1.2f;
                myEffectStrength += 1.1f * aElapsedTime / 1.2f;
            }
            myEffectTime -= aElapsedTime;
            if (0f < myEffectTime)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Process(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            Vector3 ScreenLightpos = Core.Instance.myDefaultViewPort.Project(myEffectPosition, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToProjectionTransformSpace, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToViewSpaceTransform, Matrix.Identity);
            Vector3 EffectPosInViewSpace = Vector3.Transform(myEffectPosition, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToViewSpaceTransform);
            Vector3 EffectPosProjSpace = Vector3.Transform(EffectPosInViewSpace, Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToProjectionTransformSpace);
            // Dividing the projected pixel position by the source size gives the shader a centre
            // in 0..1 screen coordinates.
            Vector3 ScreenPos = ScreenLightpos / new Vector3((float)aSource.Width, (float)aSource.Height, 1.0f);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["EffectCenter"].SetValue(ScreenPos);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["EffectSize"].SetValue(myEffectSize);
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["EffectStrength"].SetValue(myEffectStrength);
            Core.Instance.myRenderer.myPostProcess.Process(aTarget, aSource, "AvatarSpawn", false);
        }
    }
}
