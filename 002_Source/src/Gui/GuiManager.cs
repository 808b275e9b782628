/*
 * Holds a public list of GUI components and updates each one in list order with the elapsed time.
 * It passes a time offset only to components that are TimeBarHandler instances.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Cinematics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Common;
using System.Xml.Serialization;

namespace EuphoriaGame.Gui
{
    public class GuiManager
    {
        public List<GuiComponent> myComponents = new List<GuiComponent>();

        public GuiManager()
        {
        }

        public void Update(float aElapsedTime)
        {
            for (int i = 0; i < myComponents.Count; i++)
            {
                myComponents[i].Update(aElapsedTime);
            }
        }

        public void UpdateTimeOffset(int aOffset)
        {
            for (int i = 0; i < myComponents.Count; i++)
            {
                // Components of other types never see the offset; because the is-check comes
                // first, the as-cast on the next line cannot yield null.
                if (myComponents[i] is TimeBarHandler)
                {
                    (myComponents[i] as TimeBarHandler).UpdateTimeOffset(aOffset);
                }
            }
        }
    }
}
