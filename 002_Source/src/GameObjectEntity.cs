/*
 * Creates a game object registered under a unique entity name, appending a counter to the
 * requested name until the name is free.
 */
using Common;
using EuphoriaGame.Audio;
using EuphoriaGame.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using Common.Triggers;

namespace EuphoriaGame
{
    public class GameObject_Entity : GameObject
    {
        public GameObject_Entity(string aName)
        {
            int tempint = 0;
            myName = aName;
            // The counter is appended to the original name: if "Door" and "Door0" exist, it tries
            // "Door0" then "Door1" and registers "Door1".
            while (Root.Instance.myEntities.myNamedEntities.ContainsKey(myName))
            {
                myName = aName + tempint;
                tempint++;
            }
            Root.Instance.myEntities.myNamedEntities.Add(myName, this);
        }
    }
}
