/*
 * Holds the previous and current camera matrices so a full-screen motion blur can reproject each
 * pixel into the last frame. Update must be called once per frame, before DoMotionBlur, to move
 * the current view and projection into the "last frame" slot.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class MotionBlurManager
    {

        private PostProcessRenderer myPostProcess;
        
        /// <summary>
        /// The previous frame's view times projection, which DoMotionBlur uploads as
        /// LastFrameViewProj.
        /// </summary>
        private Matrix myLastCameraViewProj;
        private Matrix myCameraViewInverse;
        private Matrix myView;
        private Matrix myProjection;

        public MotionBlurManager(PostProcessRenderer aPostProcess)
        {
            myPostProcess = aPostProcess;
            myLastCameraViewProj = Matrix.Identity;
            myCameraViewInverse = Matrix.Identity;
            myView = Matrix.Identity;
        }

        // ------------------------------------------------------------------------------------------------
        public void Update(Matrix aView, Matrix aProjection)
        {
            myCameraViewInverse = Matrix.Invert(aView);
            // This is built from the stored matrices before they are overwritten, so it holds the
            // matrices from the previous Update call.
            myLastCameraViewProj = myView*myProjection;
            myView = aView;
            myProjection = aProjection;
        }

        // ------------------------------------------------------------------------------------------------
        public void DoMotionBlur(RenderTarget2D aDest, RenderTarget2D aSource)
        {
            myPostProcess.myFullScreenEffect.Parameters["LastFrameViewProj"].SetValue(myLastCameraViewProj);
            myPostProcess.myFullScreenEffect.Parameters["ViewInverse"].SetValue(myCameraViewInverse);

            // The graphics level picks the shader variant: Low and below use MotionBlur, Medium
            // uses MotionBlurHQ, and anything above uses MotionBlurUltra.
            if (Core.Instance.myGraphicsLevel <= Core.GraphicsLevel.Low)
            {
                myPostProcess.Process(aDest, aSource, "MotionBlur", false);
            }
            else if (Core.Instance.myGraphicsLevel <= Core.GraphicsLevel.Medium)
            {
                myPostProcess.Process(aDest, aSource, "MotionBlurHQ", false);
            }
            else
            {
                myPostProcess.Process(aDest, aSource, "MotionBlurUltra", false);
            }
        }
    }
}
