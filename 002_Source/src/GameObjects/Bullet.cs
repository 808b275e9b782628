/*
 * Moves a projectile along a straight line in closed form from its spawn frame, so the same code
 * works whether the frame counter moves forward or back. ResolveInput stores the previous position
 * and computes the new one; Resolve then tests the segment between the two against the player and
 * decides whether the bullet should go. While the bullet lives, the scene holds its visual
 * instance and, if it has one, its particle system. Dispose reports the bullet's spawn data to the
 * command handler and removes both from the scene.
 */
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Nemesis3D;
using Nemesis3D.InstanceHierarchy;

namespace EuphoriaGame.GameObjects
{
    class Bullet
    {
        Vector3 myDirection;
        Vector3 mySpawnPosition;
        Matrix myOrientation;
        Nemesis3D.Instance myVisualInstance;
        ParticleSystemInstance myParticleInstance;
        int mySpawnFrame;
        int myLifeTime;
        Vector3 myOldPosition;
        int myDamage;
        float mySpeed;
        int myBulletType;

        public Bullet(Vector3 aDirection, Matrix aOrientation, Nemesis3D.Instance aVisualInstance, ParticleSystemInstance aParticleInstance, int aSpawnFrame, int aLifeTime, int aDamage, float aSpeed, int aBulletType)
        {
            myBulletType = aBulletType;
            myDirection = aDirection;
            myVisualInstance = aVisualInstance;
            myOrientation = aOrientation;
            mySpawnFrame = aSpawnFrame;
            myLifeTime = aLifeTime;
            myOldPosition = aOrientation.Translation;
            mySpawnPosition = aOrientation.Translation;
            myDamage = aDamage;
            mySpeed = aSpeed;
            myParticleInstance = aParticleInstance;
            // The scene gets the visual at construction, and Dispose is what removes it again.
            Core.Instance.myLogicRenderer.myScene.AddInstance(myVisualInstance, false);
            if (myParticleInstance != null)
            {
                Core.Instance.myLogicRenderer.myScene.myParticles.Add(myParticleInstance);
            }
        }

        public void GatherInputs()
        {

        }

        public void ResolveInput()
        {
            myOldPosition = myOrientation.Translation;
            // Position = spawn + direction × framesSinceSpawn × frameTime × speed. For example, 30
            // frames at a frame time of 0.016 and speed 10 gives 4.8 units along the direction. A
            // frame counter moved backwards therefore gives an earlier position directly.
            myOrientation.Translation = mySpawnPosition + myDirection * (float)(Common.Root.Instance.myCurrentFrame - mySpawnFrame) * Common.Root.Instance.myFrameTime * mySpeed;
        }

        public void Dispose()
        {
            // Passes the spawn parameters rather than the current position, which is enough to
            // rebuild the bullet's path.
            Root.Instance.myCommandHandler.DestroyBullet(mySpawnPosition, myDirection, myBulletType, mySpawnFrame, myLifeTime);
            Core.Instance.myLogicRenderer.myScene.RemoveInstance(myVisualInstance);
            if (myParticleInstance != null)
            {
                myParticleInstance.Dispose();
            }
            myParticleInstance = null;
            myVisualInstance = null;

        }

        /// <summary>
        /// A true result means the bullet should be removed. Going forward, that happens when the
        /// swept segment from the last ResolveInput hits the player for myDamage, or when more
        /// frames than myLifeTime have passed. Going backward, it happens once the current frame is
        /// earlier than the spawn frame. With zero elapsed frames, no removal test runs.
        /// </summary>
        public bool Resolve(InGamePlayer myPlayer, int aElapsedFrame)
        {
            if (aElapsedFrame > 0)
            {
                if (myPlayer.Intersects(myOldPosition, myOrientation.Translation, myDamage))
                {
                    return true;
                }

                if ((Common.Root.Instance.myCurrentFrame - mySpawnFrame) > myLifeTime)
                {
                    return true;
                }
            }
            if (aElapsedFrame < 0)
            {
                if ((Common.Root.Instance.myCurrentFrame - mySpawnFrame) < 0)
                {
                    return true;
                }
            }
            // Only surviving bullets get here, and they copy the new orientation to their particle
            // system and visual.
            if (myParticleInstance != null)
            {
                myParticleInstance.SetOrientation(ref myOrientation);
            }
            myVisualInstance.myOrientation = myOrientation;
            return false;
        }
    }
}
