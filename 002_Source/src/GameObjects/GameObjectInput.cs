/*
 * Defines an empty marker interface and two structs that implement it. One struct carries a
 * velocity with in-air and forced flags plus a source string; the other carries a position with an
 * in-air flag.
 */
using Microsoft.Xna.Framework;
using Common;

namespace EuphoriaGame.GameObjects
{
    /// <summary>
    /// Declares no members; it only lets both input structs be passed around as one type.
    /// </summary>
    public interface GameObjectInput
    {
    }

    public struct GameObjectInputForce : GameObjectInput
    {
        public Vector3 myVelocity;
        public bool myIsInAirFlag;
        public bool myIsForced;
        /// <summary>
        /// Set only by the constructor; no member in this file reads it.
        /// </summary>
        private string Source;
        public GameObjectInputForce(Vector3 aVelocity, bool aIsInAirFlag, bool aIsForced, string src)
        {
            myVelocity = aVelocity;
            myIsInAirFlag = aIsInAirFlag;
            myIsForced = aIsForced;
            Source = src;
        }
    }

    public struct GameObjectInputPosition : GameObjectInput
    {
        public bool myIsInAirFlag;
        public Vector3 myPosition;

        public GameObjectInputPosition(Vector3 aPosition, bool aIsInAirFlag)
        {
            myPosition = aPosition;
            myIsInAirFlag = aIsInAirFlag;
        }
    }
}
