/*
 * Plain data describing bullet types, with speed, model and particle files, lifetime and damage,
 * and a list holding them.
 */
using System.Collections.Generic;

namespace Common
{
    public class BulletTypeDataList
    {
        public List<BulletTypeData> myBulletTypes;
    }

    public class BulletTypeData
    {
        public float mySpeed;
        public string myModelFile;
        public string myParticleFile;
        public string myParticleHitEffectFile;
        public int myLifeTime;
        public int myDamage;
    }
}
