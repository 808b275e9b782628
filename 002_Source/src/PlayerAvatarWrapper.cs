/*
 * Declares an animated avatar that exposes its Instance, with setters for animation, position,
 * orientation and tint, a per-frame Update, a Move by matrix, and attaching or detaching other
 * Instances at a bone ID.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace EuphoriaGame
{
    public interface PlayerAvatarWrapper
    {
        void SetAnimation(int aAniamtionID, float aScaleFactor, float aParameter, bool aIsLoopingFlag);
        void Update(float aElapsedTime);
        void SetPosition(Vector3 aPosition);
        void SetOrientation(Matrix aOrientation);
        void SetTint(Vector4 aTint, float aSubstanceTint);
        void Move(Matrix aOrientation);

        Matrix GetOrientation();

        void AttachInstance(int aBoneID, Instance aInstance);
        void DetachInstance(Instance aInstance);

        Instance GetInstance();
    }
}
