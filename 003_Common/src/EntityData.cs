/*
 * Stores loosely typed values per entity: each entity name maps to a bag of named objects. Writes
 * create the entity entry on first use and overwrite existing values; reads fall back to the
 * caller's default when the entity, the key or a value of the requested type is missing. A model
 * info class with drawing, shadow, lethal and convex flags, images and sounds sits alongside.
 */
using System.Collections.Generic;
using Common.Animation;
using Common.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Common
{
    public class Model_Info
    {

        public bool myIsDrawnInMap;
        public bool myIsShadowCasting = true;
        public bool myIsLethalFlag;
        public bool myUseConvex;
        public List<string> myObjectImages;
        public List<AudioComponent> myObjectSounds;

    }

    public class EntityData
    {
        public void Update<T>(string aData, T aValue) { myData[aData] = aValue; }
        public T GetValue<T>(string key, T defaultValue)
        {
            object value = null;
            // The type test means a stored null, or an int read back as a float, returns the
            // default.
            if (myData.TryGetValue(key, out value) && value is T)
            {
                return (T)value;
            }
            return defaultValue;
        }

        public Dictionary<string, object> myData = new Dictionary<string, object>();
    }
    public class EntityDataContainer
    {
        public void Update<T>(string aEntity, string aData, T aValue)
        {
            if (myEntityData.ContainsKey(aEntity))
            {
                myEntityData[aEntity].Update(aData, aValue);
            }
            else
            {
                myEntityData.Add(aEntity, new EntityData());
                myEntityData[aEntity].Update(aData, aValue);
            }
        }

        public T GetValue<T>(string aEntity, string aData, T aDefaultValue)
        {
            if (myEntityData.ContainsKey(aEntity))
            {
                return (myEntityData[aEntity] as EntityData).GetValue<T>(aData, aDefaultValue);
            }
            return aDefaultValue;
        }
        public Dictionary<string, EntityData> myEntityData = new Dictionary<string, EntityData>();
    }
}
