/*
 * A List<T> subclass that adds no members of its own.
 */
namespace Common
{
    using System.Collections.Generic;

    public class SharedTextureList<T> : List<T>
    {}
}
