using Microsoft.Xna.Framework.Input;

namespace EuphoriaGame.Gui
{
    /*
     * Indicates that the given GuiComponent is a part of the Gui and shuld be updated.
     */
    public interface GuiComponent
    {
        /// <summary>
        /// Called by GuiManager once per update, in list order, with the elapsed time.
        /// </summary>
        void Update(float aElapsedTime);
    }
}
