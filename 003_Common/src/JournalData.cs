/*
 * Journal records, each with a name, a position held as three separate floats, a message ID and a
 * model name, gathered in a list wrapper.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;

namespace Common
{
    public class JournalDataList
    {
        public List<JournalData> myJournals = new List<JournalData>();
    }
    public class JournalData
    {
        public string myName;
        public float myPositionX;
        public float myPositionY;
        public float myPositionZ;
        public string myMessageID;
        public string myModel;
    }
}
