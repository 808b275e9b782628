/*
 * Holds triggers by name in a public dictionary.
 */
using System.Collections.Generic;

namespace Common.Triggers
{
    public class TriggerDictionary
    {
        public void Clear()
        {
            myTriggers.Clear();
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown name.
        /// </summary>
        public Trigger GetTrigger(string aName)
        {
            return myTriggers[aName];
        }

        public Dictionary<string, Trigger> myTriggers = new Dictionary<string, Trigger>();
    }
}
