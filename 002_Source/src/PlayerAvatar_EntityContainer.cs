/*
 * Keeps named entities and controllers in two dictionaries and looks them up by name, returning
 * null for unknown names instead of throwing.
 */
using System;
using System.Collections.Generic;
using EuphoriaGame.Input;
using Microsoft.Xna.Framework;
using EuphoriaGame.Player;

namespace EuphoriaGame
{
    public class EntityContainer
    {
        public Dictionary<String, GameObject_Entity> myNamedEntities = new Dictionary<string,GameObject_Entity>();
        public Dictionary<String, Controller> myNamedControllers = new Dictionary<string, Controller>();

        public void Clear()
        {
            myNamedEntities.Clear();
            myNamedControllers.Clear();
        }

        /// <summary>
        /// An unknown name falls back to building a fresh PlayerAvatar from the serialized data.
        /// That avatar is not stored, so each such call returns a new object, and without
        /// serialized data the result is null.
        /// </summary>
        public Controller GetController(string aName, PlayerAvatar.SerializablePlayerAvatar serializedAvatar = null)
        {
            if (!myNamedControllers.ContainsKey(aName))
            {
                if (serializedAvatar == null) return null;

                return new PlayerAvatar(serializedAvatar.myPosition, serializedAvatar.myJumpPosition, serializedAvatar.myVelocity, serializedAvatar.myIsInAirFlag, serializedAvatar.myName, serializedAvatar.myPlayerID, true);
            }

            return myNamedControllers[aName];
        }
        public GameObject_Entity GetEntity(string aName)
        {
            if (!myNamedEntities.ContainsKey(aName)) return null;

            return myNamedEntities[aName];
        }
    }
}
