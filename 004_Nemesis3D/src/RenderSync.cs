/*
 * Bundles the inputs for one render pass: the current target, the shadow managers, the process
 * target, the debug package and the elapsed time, plus flags that select the G-buffer, lighting,
 * transparency, post-processing and GUI stages.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public struct RenderSync
    {
        public RenderTarget2D myCurrentTarget;
        public List<ShadowManager> myShadowManagers;
        public RenderProcessTarget myRenderTarget;
        public DebugRenderPackage myDebugRenderPackage;
        public float myElapsedTime;
        public bool aRenderGBufferFlag;
        public bool aRenderLightFlag;
        public bool aRenderTransparentFlag;
        public bool aPerformPostProcessingFlag;
        public bool aRenderGUIFlag;
    }
}
