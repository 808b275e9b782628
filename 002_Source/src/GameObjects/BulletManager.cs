/*
 * Keeps the list of live bullets. LoadDataBase reads the bullet types from content. SpawnBullet
 * builds a bullet from one of those types, with its model, an optional particle effect, and the
 * type's damage and speed. The per-frame passes forward to every live bullet. In Resolve each
 * bullet reports when it is finished, and the manager then disposes it and drops it. A bullet type
 * index is only valid after LoadDataBase has filled myBulletTypes.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using EuphoriaGame.Player;
using Common;

namespace EuphoriaGame.GameObjects
{
    public class BulletManager
    {
        /// <summary>
        /// Passed to each bullet's Resolve, so it must be set before Resolve runs.
        /// </summary>
        public InGamePlayer myPlayer;
        private List<Bullet> myBullets = new List<Bullet>();
        public List<BulletType> myBulletTypes = new List<BulletType>();
        
        public BulletManager()
        {}

        public void Clear()
        {
            myBullets.Clear();
        }

        public void LoadDataBase()
        {
            // Cleared first so that reloading replaces the types instead of appending them again.
            myBulletTypes.Clear();
            BulletTypeDataList dataList = Root.Instance.myContentManager.Load<BulletTypeDataList>("Database/BulletDataTypes");
            for (int i = 0; i < dataList.myBulletTypes.Count; i++)
            {
                myBulletTypes.Add(new BulletType(dataList.myBulletTypes[i]));   
            }
        }

        public void SpawnBullet(Vector3 aPosition, Vector3 aDirection, int aBulletType, int aSpawnFrame, int someFramesToLive)
        {
            // Inverting the look-at view matrix gives a world matrix that places the bullet at
            // aPosition, facing along aDirection. aDirection should be non-zero and not along
            // Vector3.Up, because the look-at basis is built from their cross product.
            Matrix objectMatrix = Matrix.Invert(Matrix.CreateLookAt(aPosition, aPosition + aDirection, Vector3.Up));
            Nemesis3D.Instance model = new Nemesis3D.Instance(myBulletTypes[aBulletType].myModeltype, objectMatrix, null, null);
            Nemesis3D.InstanceHierarchy.ParticleSystemInstance particle = null;
            // Types without particle data get a null particle instance.
            if (myBulletTypes[aBulletType].myParticleData != null)
            {
                particle = new Nemesis3D.InstanceHierarchy.ParticleSystemInstance(myBulletTypes[aBulletType].myParticleData, Nemesis3D.Core.Instance.myLogicRenderer.myScene.GetCameraInstance().myCamera.myZFar, Nemesis3D.Core.Instance.myRenderer.myPostProcess.myFullScreenHelper.halfPixel, objectMatrix, false);
            }
            
            myBullets.Add(new Bullet(aDirection, objectMatrix, model, particle, aSpawnFrame, someFramesToLive, 
                myBulletTypes[aBulletType].myBulletTypeData.myDamage, myBulletTypes[aBulletType].myBulletTypeData.mySpeed,
                aBulletType));
        }

        public void GatherInputs()
        {
            for (int i = 0; i < myBullets.Count; i++)
			{
                myBullets[i].GatherInputs();
			}
        }
        public void ResolveInput()
        {
            for (int i = 0; i < myBullets.Count; i++)
            {
                myBullets[i].ResolveInput();
            }
        }
        public void Resolve(int aElapsedFrame)
        {
            // Walks backwards so that RemoveAt(i) only shifts bullets already visited, and none
            // are skipped.
            for (int i = myBullets.Count - 1; i >= 0; i--)
            {
                // A true result means the bullet is finished; it is disposed before it is removed.
                if (myBullets[i].Resolve(myPlayer, aElapsedFrame))
                {
                    myBullets[i].Dispose();
                    myBullets.RemoveAt(i);
                }
            }
        }
    }
}
