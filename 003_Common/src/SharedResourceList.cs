/*
 * Generic subclass of List<T> that adds no members of its own.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common
{
    public class SharedResourceList<T> : List<T>
    {
    }
}
