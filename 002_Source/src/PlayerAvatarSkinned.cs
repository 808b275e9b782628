/*
 * Wraps a Nemesis3D.Instance as a PlayerAvatarWrapper, passing on animation, tint, update and
 * attachment calls and drawing the model 5% larger. It keeps the unscaled matrix separately, so
 * GetOrientation returns what callers set, not the scaled matrix on the instance.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;
using Cinematics;
using EuphoriaGame;
using Common;
#endregion

namespace EuphoriaGame
{
    class PlayerAvatarSkinned : PlayerAvatarWrapper
    {
        Nemesis3D.Instance myInstance;

        Matrix myScaling = Matrix.CreateScale(1.05f);
        Matrix myUnscaledMatrix = Matrix.Identity;

        public PlayerAvatarSkinned(Nemesis3D.Instance aInstance)
        {
            myInstance = aInstance;
            // Starts animation 0 at construction, so the avatar has a pose before the first
            // SetAnimation call.
            myInstance.PlayAnimation(0, 0.0f, 1.0f);
        }

        public void SetAnimation(int aAniamtionID, float aScaleFactor, float aParameter, bool aIsLoopingFlag)
        {
            // aParameter goes in as the second argument and half of aScaleFactor as the third;
            // e.g. a scale factor of 2 plays at 1.
            myInstance.PlayAnimation(aAniamtionID, aParameter, aScaleFactor/2.0f);
        }

        public void SetTint(Vector4 aTint, float aSubstanceTint)
        {
            myInstance.SetTint(aTint, aSubstanceTint);
        }

        public void Update(float aElapsedTime)
        {
            myInstance.Update(aElapsedTime);
        }

        public void SetPosition(Vector3 aPosition)
        {
            // Writes only the translation row, keeping the current rotation and scale.
            myInstance.myOrientation.M41 = aPosition.X;
            myInstance.myOrientation.M42 = aPosition.Y;
            myInstance.myOrientation.M43 = aPosition.Z;
            myUnscaledMatrix.Translation = aPosition;
        }

        public void SetOrientation(Matrix aOrientation)
        {
            // Multiplying by the scale matrix also scales the translation (x = 10 would become
            // 10.5), so the original translation is restored afterwards.
            Matrix orientation = aOrientation * myScaling;
            orientation.Translation = aOrientation.Translation;
            myInstance.myOrientation = orientation;
            myUnscaledMatrix = aOrientation;
        }

        public void Move(Matrix aOrientation)
        {
            // Same scaling and translation restore as SetOrientation, but applied through the
            // instance's Move.
            Matrix orientation = aOrientation * myScaling;
            orientation.Translation = aOrientation.Translation;
            myInstance.Move(ref orientation);
            myUnscaledMatrix = aOrientation;
        }

        public Matrix GetOrientation()
        {
            return myUnscaledMatrix;
        }

        public void AttachInstance(int aBoneID, Nemesis3D.Instance aInstance)
        {
            myInstance.AttachInstance(aBoneID,aInstance);
        }

        public void DetachInstance(Nemesis3D.Instance aInstance)
        {
            myInstance.DetachInstance(aInstance);
        }

        public Nemesis3D.Instance GetInstance()
        {
            return myInstance;
        }
    }
}
