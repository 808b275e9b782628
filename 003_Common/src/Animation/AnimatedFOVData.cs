/*
 * Holds the animation curve that drives a cinematic clip's field of view.
 */
namespace Common.Animation
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    
    public class AnimatedFOVData
    {
        public AnimationCurve myAnimation = new AnimationCurve();
    }
}
