/*
 * Contract for a post effect updated by elapsed time and applied from source to target.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D.Effects
{
    public interface PostEffect
    {
        bool Update(float aElapsedTime);
        void Process(RenderTarget2D aTarget, RenderTarget2D aSource);
    }
}
