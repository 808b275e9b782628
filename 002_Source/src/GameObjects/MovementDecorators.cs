/*
 * Declares an Update taking a frame count and an Instance, plus a Matrix getter.
 */
using Microsoft.Xna.Framework;
using Nemesis3D;

namespace EuphoriaGame.GameObjects
{
    public interface MovementDecorators
    {
        void Update(int aElapsedFrame, Instance aInstance);
        Matrix GetMatrix();
    }
}
