/*
 * Plain data for shooters: the entity they belong to, a firing direction and position relative to
 * it, and integer bullet, timer and mover types.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common
{
    public class ShooterDataList
    {
        public List<ShooterData> myShooters;
    }

    public class ShooterData
    {
        public string myEntityName;
        public Vector3 myEntityRelativeDirection;
        public Vector3 myEntityRelativeFiringPosition;
        public int myBulletType;
        public int myTimerType;
        public int myMoverType;
    }
}
