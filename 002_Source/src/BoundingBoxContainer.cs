/*
 * Declares tests of a BoundingSphere or BoundingBox, passed by ref, against a container; two
 * overloads also output a GameObject.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace EuphoriaGame
{
    public interface Container
    {
        bool Intersects(ref BoundingSphere aBoundingSphere);
        bool Intersects(ref BoundingBox aBoundingBox);
        bool Intersects(ref BoundingSphere aBoundingSphere, out GameObject aGameObject);
        bool Intersects(ref BoundingBox aBoundingBox, out GameObject aGameObject);
    }
}
