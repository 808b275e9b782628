/*
 * Pairs a bullet type's data record with the model node and two particle system definitions named
 * in its file fields. All three are loaded once, in the constructor, so every bullet of this type
 * can share them.
 */
using Common;
using Nemesis3D;
using Nemesis3DCommon;

namespace EuphoriaGame.GameObjects
{
    public class BulletType
    {
        public BulletTypeData myBulletTypeData;
        public ModelNode myModeltype;
        public ParticleSystemData myParticleData;
        public ParticleSystemData myParticleHitEffectData;

        public BulletType(BulletTypeData someData)
        {
            myBulletTypeData = someData;
            myModeltype = ModelFactory.LoadModel(someData.myModelFile).myModelNode;
            myParticleData = Root.Instance.myContentManager.Load<ParticleSystemData>(someData.myParticleFile);
            myParticleHitEffectData = Root.Instance.myContentManager.Load<ParticleSystemData>(someData.myParticleHitEffectFile);
        }
    }
}
