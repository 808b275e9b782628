/*
 * Declares an internal class whose only member is an empty constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common
{
    class FileHelper
    {
        public FileHelper()
        {
        }
    }
}
