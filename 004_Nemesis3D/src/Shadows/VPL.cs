/*
 * Hands out square render targets with no depth buffer and no mipmaps, cached by surface format
 * and then by edge length. A target is created only on the first request for a given pair. It is
 * then registered through Root.Instance.ShadowAddRendertarget with the argument 2. Later requests
 * with the same size and format return that same instance, so all callers share it.
 */
using Microsoft.Xna.Framework;
using Common;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Nemesis3D.Shadows
{
    public class ShadowBounceTargetWrapper
    {
        /// <summary>
        /// Outer key is the surface format, inner key is the edge length in pixels. Entries are
        /// never removed.
        /// </summary>
        private Dictionary<SurfaceFormat, Dictionary<int, RenderTarget2D>> myBounceTargets = new Dictionary<SurfaceFormat, Dictionary<int, RenderTarget2D>>();

        public RenderTarget2D GetBounceTarget(int aTargetSize, SurfaceFormat aSurfaceFormat)
        {
            Dictionary<int, RenderTarget2D> formatContainer;
            if (myBounceTargets.TryGetValue(aSurfaceFormat, out formatContainer) == false)
            {
                formatContainer = new Dictionary<int, RenderTarget2D>();
                myBounceTargets.Add(aSurfaceFormat, formatContainer);
            }

            RenderTarget2D returnTarget = null;
            if (formatContainer.TryGetValue(aTargetSize, out returnTarget) == false)
            {
                // The width and height are both aTargetSize, so every target is square.
                returnTarget = new RenderTarget2D(Core.Instance.myDevice, aTargetSize, aTargetSize, false, aSurfaceFormat, DepthFormat.None);
                Root.Instance.ShadowAddRendertarget(returnTarget, 2);
                formatContainer.Add(aTargetSize, returnTarget);
            }

            return returnTarget;
        }
    } 
}
