/*
 * Plays a fixed run of levels in order by pushing a LevelMode and a LoadingMode onto the mode
 * stack for each one. Each Update writes the current index into the saved campaign progression,
 * pushes the modes for that level and advances the index. Once the index passes the last level, it
 * replaces itself with ToBeContinued. The constructor either restarts at zero or resumes from the
 * saved progression.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Cinematics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;
using Common;
#endregion

namespace EuphoriaGame.Modes
{
    class CampaignMode : Mode
    {
        ContentManager myContent;
        int myCampaignIndex = 0;
        List<string> myCampaignList = new List<string>();
        List<String> mySoundTrack = new List<string>();

        public CampaignMode(ContentManager aContent, bool aRestartFlag)
        {
            // A restart clears the saved progression too, so a later resume also begins at the
            // first level.
            if (aRestartFlag)
            {
                myCampaignIndex = 0;
                Root.Instance.myGameState.myCampaignProgression = myCampaignIndex;
            }
            else 
            {
                myCampaignIndex = Root.Instance.myGameState.myCampaignProgression;
            }
            // Entry i of mySoundTrack is looked up with the same index as entry i of
            // myCampaignList (14 entries each). The two lists must keep equal length, or the song
            // lookup in Update goes out of range.
            myCampaignList.Add("Levels\\SciFi_Level_01");
            myCampaignList.Add("Levels\\SciFi_Level_02");
            myCampaignList.Add("Levels\\SciFi_Level_03");
            myCampaignList.Add("Levels\\SciFi_Level_04");
            myCampaignList.Add("Levels\\SciFi_Level_05");
            myCampaignList.Add("Levels\\SciFi_Level_05_5");
            myCampaignList.Add("Levels\\SciFi_Level_06");
            myCampaignList.Add("Levels\\Steam_Level_6.5");
            myCampaignList.Add("Levels\\SciFi_Level_07");
            myCampaignList.Add("Levels\\Steam_Level_08");
            myCampaignList.Add("Levels\\Steam_Level_09");
            myCampaignList.Add("Levels\\Steam_Level_10");
            myCampaignList.Add("Levels\\Steam_Level_11");
            myCampaignList.Add("Levels\\Steam_Level_12");

            mySoundTrack.Add("Audio\\Music\\PT_01_fate_horizon");
            mySoundTrack.Add("Audio\\Music\\PT_02_Domicile_walkway");                     
            mySoundTrack.Add("Audio\\Music\\PT_03_memory_of_home");
            mySoundTrack.Add("Audio\\Music\\PT_04_test_subject_7");
            mySoundTrack.Add("Audio\\Music\\PT_05_jupiter_morning");
            mySoundTrack.Add("Audio\\Music\\PT_06_kadaber");
            mySoundTrack.Add("Audio\\Music\\PT_07_shadows_of_the_past");
            mySoundTrack.Add("Audio\\Music\\PT_08_regressing_memories");
            mySoundTrack.Add("Audio\\Music\\PT_03_memory_of_home");
            mySoundTrack.Add("Audio\\Music\\PT_09_sad_monday");
            mySoundTrack.Add("Audio\\Music\\PT_10_searching_for_truth");
            mySoundTrack.Add("Audio\\Music\\PT_11_starship_angels");
            mySoundTrack.Add("Audio\\Music\\PT_12_ledsen_i_rymden");
            mySoundTrack.Add("Audio\\Music\\PT_13_end_credis");

            myContent = aContent;
        }

        /// <summary>
        /// Update advances the index right after pushing a level, so stepping back one makes the
        /// next Update reload that same level; e.g. 3 becomes 2 after level 2 was loaded.
        /// </summary>
        public void ReplayCurrentLevel()
        {
            myCampaignIndex--;
        }

        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        public void Update(GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
            // While level k is being played the saved value stays k, because this write happens
            // before the increment below.
            Root.Instance.myGameState.myCampaignProgression = myCampaignIndex;
            if (myCampaignIndex >= myCampaignList.Count)
            {
                Root.Instance.myModeStack.Pop();
                Root.Instance.myModeStack.Push(new ToBeContinued());
                return;
            }
            
            LevelMode levelMode = new LevelMode();
            Root.Instance.myModeStack.Push(levelMode);
            Root.Instance.mySongHandler.SetSong(mySoundTrack[myCampaignIndex]);
            // LoadingMode is pushed last so it runs on top of the LevelMode it prepares. Its
            // constructor calls SetSong again with the level's own track, after the call above.
            Root.Instance.myModeStack.Push(new LoadingMode(Root.Instance.myContentManager.Load<LevelWrapper>(myCampaignList[myCampaignIndex]), false, false));
            myCampaignIndex++;
        }

        public void Render(GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.RenderFrame(null, null, 0.05f, RenderingType.MENU, CullingType.PORTALS);
        }
    }
}
