/*
 * Result of a height query or a ray cast. A Distance equal to ourDefaultDistance (1e27) marks no
 * hit, and callers compare against that value. NonHitReturn and Init both produce that state, with
 * the normal pointing up and no name.
 */
using Microsoft.Xna.Framework;

namespace Common
{
    public struct CollisionData
    {
        public const float ourDefaultDistance = 1e+27f;

        public static CollisionData NonHitReturn
        {
            get
            {
                CollisionData lData = new CollisionData();
                lData.Init();
                return lData;
            }
        }

        public Vector3 CollisionPosition;
        public Vector3 CollisionNormal;
        public float Distance;
        public bool LethalCollision;
        public bool ReflectiveCollision;
        public string Name;

        public void Init()
        {
            CollisionPosition = Vector3.Zero;
            CollisionNormal = Vector3.Up;
            LethalCollision = false;
            ReflectiveCollision = false;
            Distance = ourDefaultDistance;
            Name = null;
        }
    }
}
