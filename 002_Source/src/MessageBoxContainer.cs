/*
 * Loads message boxes and display hints from a content file into two dictionaries keyed by event
 * ID, and shows them on request. A hint replaces any running event effects with an image-and-text
 * effect. A message box or journal entry is pushed onto the mode stack as a new mode, tied to the
 * current player's index. Unknown IDs do nothing.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using EuphoriaGame.Modes;
using EuphoriaGame.TimedEffects;
using Microsoft.Xna.Framework.Content;
using Nemesis3D;

namespace EuphoriaGame
{
    public class MessageBoxContainer
    {
        private Dictionary<string, Common.MessageBoxContent> myMessageBoxes = new Dictionary<string, Common.MessageBoxContent>();
        private Dictionary<string, Common.DisplayHint> myHints = new Dictionary<string, Common.DisplayHint>();
        /// <summary>
        /// Gates only Display; DisplayAsJournal and DisplayHint ignore it.
        /// </summary>
        public bool myDisplayFlag = true;

        public void LoadDataBase(string aFileName, ContentManager aContent)
        {
            // Both maps are emptied first, so an empty file name leaves nothing loaded.
            myMessageBoxes.Clear();
            myHints.Clear();
            if (aFileName.Length == 0)
            {
                return;
            }

            Common.MessageBoxContentList list = aContent.Load<Common.MessageBoxContentList>(aFileName);
            for (int i = 0; i < list.myMessageBoxList.Count; i++)
            {
                // Dictionary.Add throws on a repeated key, so event IDs must be unique within each
                // list.
                myMessageBoxes.Add(list.myMessageBoxList[i].myEventID, list.myMessageBoxList[i]);
            }
            for (int i = 0; i < list.myDisplayHintList.Count; i++)
            {
                myHints.Add(list.myDisplayHintList[i].myEventID, list.myDisplayHintList[i]);
            }
        }

        public void DisplayHint(string aId)
        {
            if (myHints.ContainsKey(aId))
            {
                // Existing event effects are cleared first so that only this hint shows.
                Root.Instance.myTimedEffects.EventClear();
                Root.Instance.myTimedEffects.Add(new ImageWithTextBelow(myHints[aId]));
            }
        }
        public void Display(string aId)
        {
            if (myDisplayFlag && myMessageBoxes.ContainsKey(aId))
            {
                // Also passes the segment handler's time edit mode to the message box mode.
                Root.Instance.myModeStack.Push(new MessageBoxMode(
                    myMessageBoxes[aId],
                    Root.Instance.myPlayerHandler.GetCurrentPlayer().myPlayerIndex,
                    Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode));    
            }
        }
        public void DisplayAsJournal(string aId)
        {
            if (myMessageBoxes.ContainsKey(aId))
            {
                Root.Instance.myModeStack.Push(new JournalMode(
                   myMessageBoxes[aId],
                   Root.Instance.myPlayerHandler.GetCurrentPlayer().myPlayerIndex)); 
            }
        }
    }
}
