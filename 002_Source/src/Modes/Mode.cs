/*
 * Declares the Update, Render and ModeFinished calls that each mode, such as LevelCleared,
 * implements.
 */
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Modes
{
    public interface Mode
    {
        void Render(GameTime gameTime);
        void Update(GameTime gameTime);
        void ModeFinished();

    }
}
