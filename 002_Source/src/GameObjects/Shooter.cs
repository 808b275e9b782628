/*
 * Fires bullets from a map entity on a timer, optionally moving or rotating that entity through a
 * movement decorator. The constructor looks up the entity and its decorators, turns the
 * entity-relative firing direction into world space, and precomputes how many frames a bullet
 * lives: from the bullet type's lifetime, or from the distance to the first map mesh the firing
 * ray hits. Update must run once per frame. It applies the mover, writes the entity's orientation
 * back, and spawns a bullet through the command handler on frames where the timer decorator
 * reports true.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EuphoriaGame.GameObjects
{
    class Shooter
    {
        /// <summary>
        /// Source data for this shooter; kept for the relative firing position and direction read
        /// again in Update.
        /// </summary>
        private Common.ShooterData myShooterData;
        private TimeDecorator myToFireDecorator;
        private MovementDecorators myDecorator;

        private Vector3 myPosition;
        private Vector3 myOriginalFiringDirection;
        private Vector3 myCurrentFiringDirection;
        private int myBulletType;

        private GameObject myGameObject;

        private Matrix myOriginalOrientation;
        private Matrix myOrientation;

        private int myBulletFramesToLive;

        public Shooter(Common.ShooterData aShooterData)
        {
            myShooterData = aShooterData;

            myGameObject = Root.Instance.myEntities.GetEntity(aShooterData.myEntityName);

            // not vertor size on the file, so lets correct the enum
            myBulletType = myShooterData.myBulletType - 1;

            // A timer type of -1 leaves the timer null, and Update then never spawns a bullet.
            if (myShooterData.myTimerType != -1)
            {
                myToFireDecorator = Root.Instance.myDecoratormanager.GetTime(myShooterData.myTimerType);
            }

            

            // A mover type of -1 leaves the mover null, so the orientation stays fixed at the
            // entity's original one.
            if (myShooterData.myMoverType != -1)
            {
                myDecorator = Root.Instance.myDecoratormanager.GetMovement(myShooterData.myMoverType);
            }

            myPosition = myGameObject.myPosition;
            myOriginalOrientation = myGameObject.GetInstance().myOrientation;


            if (myDecorator != null)
            {
                myOrientation = myOriginalOrientation * myDecorator.GetMatrix();
            }
            else
            {
                myOrientation = myOriginalOrientation;
            }


            // TransformNormal ignores translation, so only the rotation part of the starting
            // orientation (including the mover's initial matrix) is baked into this direction.
            myOriginalFiringDirection = Vector3.TransformNormal(myShooterData.myEntityRelativeDirection, myOrientation);

            // Lifetime in seconds divided by frame time gives frames, truncated by the cast: 2.0 s
            // at 1/60 s per frame gives 120.
            myBulletFramesToLive = (int)(Root.Instance.myBulletManager.myBulletTypes[myBulletType].myBulletTypeData.myLifeTime / Common.Root.Instance.myFrameTime);
            //distance fromo bullet to entity
            Ray testRay = new Ray(myPosition, Vector3.Normalize(myOriginalFiringDirection));
            Common.CollisionData data;
            // A hit along the ray replaces the lifetime with travel time to the hit: distance 30
            // at speed 15 is 2 s, so 120 frames at 1/60 s, whether that is shorter or longer than
            // the configured lifetime.
            if (Root.Instance.myMap.myMeshData.ObjectRayIntersects(ref testRay, false, out data))
            {
                myBulletFramesToLive = (int)((data.Distance / Root.Instance.myBulletManager.myBulletTypes[myBulletType].myBulletTypeData.mySpeed) / Common.Root.Instance.myFrameTime);

            }
        }

        public void Update(int aElapsedFrame)
        {
            if (myDecorator != null)
            {
                myDecorator.Update(aElapsedFrame, myGameObject.GetInstance());
                myOrientation = myOriginalOrientation * myDecorator.GetMatrix();

                Matrix sizeMatrix = myDecorator.GetMatrix();

                // Multiplying gives the rotated orientation, but the next line overwrites its
                // translation so the mover's offset is added to the original position instead of
                // the position being rotated by the mover.
                myGameObject.GetInstance().myOrientation = (myOriginalOrientation * sizeMatrix);
                myGameObject.GetInstance().myOrientation.Translation = myOriginalOrientation.Translation + sizeMatrix.Translation;


                // The stored direction is rotated by the mover's matrix alone; translation is
                // ignored by TransformNormal.
                myCurrentFiringDirection = Vector3.TransformNormal(myOriginalFiringDirection, sizeMatrix);

            }
            else
            {
                myOrientation = myOriginalOrientation;
                myCurrentFiringDirection = myOriginalFiringDirection;
            }

            // The && keeps the timer from being updated when it is null; its Update returning true
            // marks a frame to fire.
            if (myToFireDecorator != null && myToFireDecorator.Update(aElapsedFrame))
            {
                if (myGameObject.GetInstance().myIsAnimatedFlag)
                {
                    Root.Instance.myCommandHandler.PlayAnimation(myGameObject.myName);
                }

                // Spawn point is the entity's current position plus the relative firing offset
                // rotated by the current orientation; the current frame and the precomputed
                // lifetime go with it.
                Root.Instance.myCommandHandler.SpawnBullet(myGameObject.GetInstance().myOrientation.Translation + Vector3.TransformNormal(myShooterData.myEntityRelativeFiringPosition, myOrientation), myCurrentFiringDirection, myBulletType, Common.Root.Instance.myCurrentFrame, myBulletFramesToLive);
            }
        }

    }
}
