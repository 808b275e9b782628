/*
 * Base class for objects that drive game objects: construction registers it by name in the
 * named-controller table, and subclasses supply input handling, instance attachment, key
 * management and the action flag. It holds shared movement constants, velocity and in-air state,
 * and a key string that HasKey searches.
 */
using System;
using System.Linq;
using Nemesis3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Common;
using EuphoriaGame.GameObjects;
using Common.Triggers;

namespace EuphoriaGame.Player
{
    public abstract class Controller
    {
        public const float myMovementSpeed = 7f;
        protected const float myGravity = 11.0f;
        /// <summary>
        /// Current fanning angle, starting at the same value as the minimum constant below.
        /// </summary>
        public float myFanningAngle = 0.785f;
        protected const float myMinimumFanningAngle = 0.785f;
        public string myName;
        public Vector3 myVelocity;
        public float myYVelocity;
        public bool mysIsInAirFlag;

        public string myKeys;

        public abstract void AddInput(GameObjectInputForce aInput);
        public abstract void AddInput(GameObjectInputPosition aInput);

        public abstract void AttachInstance(int aBoneID, Instance aInstance);
        public abstract void DetachInstance(Instance aInstance);

        public Controller(string aName)
        {
            myName = aName;
            // Registration happens in the base constructor, so every subclass is findable by name
            // once built.
            Root.Instance.myEntities.myNamedControllers.Add(myName, this);
        }

        public bool HasKey(string aKeyName)
        {
            // Substring test on the key string: a name matches anywhere inside myKeys, not only as
            // a whole entry.
            return myKeys.Contains(aKeyName);
        }

        public abstract void AddKey(string aKeyName);
        public abstract void RemoveKey(string aKeyName);
        public abstract void SetAction(bool aFlag);
    }
}
