/*
 * Holds saved progress as a list of per-level records keyed by level ID, with IDs compared
 * case-insensitively; the class is marked Serializable.
 */
using System;
using System.Collections.Generic;

namespace EuphoriaGame
{
    [Serializable]
    public class GameState
    {
        public int myCampaignProgression = -1;
        public List<LevelState> myLevelData = new List<LevelState>();

        #region Helper Functions

        public LevelState GetLevelState(string aLevelID)
        {
            for (int i = 0; i < myLevelData.Count; i++)
            {
                // Both sides are lowercased, so "Level1" and "LEVEL1" match.
                if (aLevelID.ToLower() == myLevelData[i].LevelID.ToLower())
                {
                    return myLevelData[i];
                }
            }
            // An unknown level gets a fresh default record that is not added to myLevelData; call
            // SetLevelState to store it.
            return new LevelState { HasCleared = false, LevelID = aLevelID, myStarCount = 0, myMaxTimeOver = -150000f };
        }

        public void SetLevelState(string aLevelID, LevelState aState)
        {
            for (int i = 0; i < myLevelData.Count; i++)
            {
                // The first matching entry is replaced; if nothing matches, the state is appended.
                if (myLevelData[i].LevelID.ToLower() == aLevelID.ToLower())
                {
                    myLevelData[i] = aState;
                    return;
                }
            }
            myLevelData.Add(aState);
        }

        #endregion
    }
}
