/*
 * Holds the visual timers and special visual timers built from a content list, all sharing one
 * font, and ticks each of them once per Update. LoadDataBase must run before Update fills
 * anything; until then both lists are empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Common;
using EuphoriaGame.Gui;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace EuphoriaGame
{
    public class TimerContainer
    {
        SpriteFont myTimerFont= null;
        List<VisualTimer> myTimers = new List<VisualTimer>();
        List<SpecialVisualTimer> mySpecialTimers = new List<SpecialVisualTimer>();
        
        public void LoadDataBase(string aFileName, ContentManager aContent)
        {
            myTimerFont = aContent.Load<SpriteFont>(@"gfx\fonts\TimeFont");
            // Both lists are emptied before the name check, so an empty file name leaves no timers
            // while the font is still loaded.
            myTimers.Clear();
            mySpecialTimers.Clear();
            if (aFileName.Length == 0)
            {
                return;
            }
            // Each entry of the loaded list becomes one timer, in list order, so Update ticks them
            // in file order.
            VisualTimerList aList = aContent.Load<VisualTimerList>(aFileName);
            for (int i = 0; i < aList.myTimers.Count; i++)
            {
                myTimers.Add(new VisualTimer(aList.myTimers[i], myTimerFont));
            }
            for (int i = 0; i < aList.mySpecialTimers.Count; i++)
            {
                mySpecialTimers.Add(new SpecialVisualTimer(aList.mySpecialTimers[i], myTimerFont));
            }
        }
        
        public void Update()
        {
            for( int i =0;i<myTimers.Count;i++)
            {
                myTimers[i].Update();
            }
            for (int i = 0; i < mySpecialTimers.Count; i++)
            {
                mySpecialTimers[i].Update();
            }
        }
    }
}
