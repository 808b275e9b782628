/*
 * Per-instance light state: enabled, animation and reversal flags, a start-up time, and the list
 * of VPLs baked for that light.
 */
using System.Collections.Generic;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public struct LevelInstance_Model_LightInstance
    {
        public bool myIsEnabledFlag;
        public bool myHasAnimationFlag;
        public float myStartUpTimeFlag;
        public bool myReversedAnimationFlag;
        public List<VPL> myBakedVPLs;
    }
}
