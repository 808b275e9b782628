/*
 * Wraps a list of DataTrigger objects with add, indexed get, count, clear and restore operations.
 * Restore calls Restore on each trigger in list order.
 */
using System.Collections.Generic;

namespace Common.Triggers
{
    public class DataTriggerContainer
    {
        public List<DataTrigger> myDataTriggers = new List<DataTrigger>();

        public void Restore()
        {
            for (int i = 0; i < myDataTriggers.Count; i++)
            {
                myDataTriggers[i].Restore();
            }
        }

        public void Clear()
        {
            myDataTriggers.Clear();
        }

        public int Count()
        {
            return myDataTriggers.Count;
        }

        public DataTrigger GetTrigger(int aIndex)
        {
            return myDataTriggers[aIndex];
        }

        public void AddTrigger(DataTrigger aTrigger)
        {
            myDataTriggers.Add(aTrigger);
        }

        /// <summary>
        /// Builds a name from the current count, for example DataTrigger3 when the container holds
        /// three triggers. After Clear the numbering starts from 0 again.
        /// </summary>
        public string GetTriggerName()
        {
            string lReturn = "DataTrigger" + myDataTriggers.Count;
            return lReturn;
        }
    }
}
