/*
 * Maps string keys to RotTarget objects; looking up an unknown key returns null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;

namespace EuphoriaGame
{
    public class RotationTargetContainer
    {
        private Dictionary<String, RotTarget> myRotTargets = new Dictionary<string, RotTarget>();

        public void AddRotTarget(String aString, RotTarget aRotTarget)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so each key can be added
            // only once until Clear.
            myRotTargets.Add(aString,aRotTarget);
        }

        public void Clear()
        {
            myRotTargets.Clear();
        }

        public RotTarget GetRotTarget(String aString)
        {
            if (myRotTargets.ContainsKey(aString))
            {
                return myRotTargets[aString];
            }
            return null;
        }


    }
}
