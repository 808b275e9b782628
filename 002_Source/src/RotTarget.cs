/*
 * Serializable data holder for a named rotation target: instance and child names, a sound name,
 * start, current, min and max values, and a looping flag.
 */
using System;
using Microsoft.Xna.Framework;

namespace EuphoriaGame
{
    [Serializable]
    public class RotTarget
    {
        public string myInstanceName;
        public string myChildName;
        public string myRotateSound;
        public float myStartValue;
        public float myCurrentValue;
        public float myMaxValue;
        public float myMinValue;
        public bool myIsLooping;

        public RotTarget() {}
    }
}
