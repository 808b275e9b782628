/*
 * Turns a world-space line segment into a camera-facing quad for streak rendering. The constructor
 * caches direction and length for culling. Transform clips the segment to the near plane, projects
 * both ends and writes four vertices into an array the caller supplies, then wraps them in a
 * StreakSegment.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public struct BillboardSegment
    {
        public Texture2D myTexture;
        public Texture2D myOverlayTexture;
        public float myLength;
        public Vector3 myDirection;
        public Vector4 myColor;
        public Vector3 myStart;
        public Vector3 myEnd;
        public float mySize;
        /// <summary>
        /// Array handed in by the renderer's pool. Transform overwrites its four entries on each
        /// call, and because arrays are references, every copy of this struct writes the same
        /// storage.
        /// </summary>
        StreakVertex[] myVertexData;

        public BillboardSegment(Vector3 aStart, Vector3 aEnd, float aSize, Texture2D aTexture, Texture2D aOverlayTexture, Vector4 aColor, StreakVertex[] someVertexData)
        {
            myVertexData = someVertexData;
            myTexture = aTexture;
            myOverlayTexture = aOverlayTexture;
            mySize = aSize;
            myStart = aStart;
            myEnd = aEnd;
            // When aStart equals aEnd, the normalize divides by a zero length, so myDirection gets
            // non-finite components.
            myDirection = Vector3.Normalize(aEnd - aStart);
            myLength = (aEnd - aStart).Length();
            myColor = aColor;
        }

        /// <summary>
        /// Returns true when the whole segment lies on the camera side of the near plane and must
        /// be dropped; otherwise fills aSeg and returns false.
        /// </summary>
        public bool Transform(Matrix aToView, Matrix aToProjection, float aNearPlane, ref StreakSegment aSeg)
        {
            Vector4 start = new Vector4(myStart, 1.0f);
            Vector4 end = new Vector4(myEnd, 1.0f);

            Vector4 viewStart = Vector4.Transform(start, aToView);
            Vector4 viewEnd = Vector4.Transform(end, aToView);

            float startZ = viewStart.Z;
            float endZ = viewEnd.Z;

            // View space looks down negative Z, so a point is visible only when its Z is below
            // -aNearPlane.
            if (startZ >= -aNearPlane && endZ >= -aNearPlane)
            {
                return true;
            }
            if (startZ >= -aNearPlane)
            {
                // Slides the start along the segment onto the near plane. With near 1, start Z 2
                // and end Z -3: t = (-1 + 3) / (2 + 3) = 0.4, so Z = -3 + 5 * 0.4 = -1.
                viewStart = (viewStart - viewEnd) * (((-aNearPlane - viewEnd.Z) / (viewStart.Z - viewEnd.Z))) + viewEnd;
                startZ = -aNearPlane;
            }
            else if (endZ >= -aNearPlane)
            {
                viewEnd = (viewEnd - viewStart) * (((-aNearPlane - viewStart.Z) / (viewEnd.Z - viewStart.Z))) + viewStart;
                endZ = -aNearPlane;
            }

            viewStart = Vector4.Transform(viewStart, aToProjection);
            viewEnd = Vector4.Transform(viewEnd, aToProjection);

            // The vertices use these undivided projected positions; the divided copies below only
            // serve to find the on-screen direction.
            Vector4 unscaledviewStart = viewStart;
            Vector4 unscaledviewEnd =  viewEnd;

            viewStart /= viewStart.W;
            viewEnd /= viewEnd.W;

            Vector2 viewDiff = new Vector2(viewEnd.X, viewEnd.Y) - new Vector2(viewStart.X, viewStart.Y);
            // Rotating the projected segment by a quarter turn gives the perpendicular along which
            // the quad is widened.
            Vector2 direction = Vector2.Normalize(Vector2.TransformNormal(viewDiff, Matrix.CreateRotationZ((MathHelper.PiOver2))));
            Vector4 offset = new Vector4(direction.X, direction.Y, 0, 0);

            // Repeats the texture along the segment at the texture's own aspect. Length 10, width
            // 64, height 32 and size 1 give 10/64 / (2/32) = 2.5 repeats.
            float xScale = (myStart - myEnd).Length() / (float)myTexture.Width / (mySize * 2.0f / (float)myTexture.Height);
            myVertexData[0] = new StreakVertex(unscaledviewStart - offset * mySize, new Vector2(0.0f, 0.0f), startZ);
            myVertexData[1] = new StreakVertex(unscaledviewStart + offset * mySize, new Vector2(0.0f, 1.0f), startZ);
            myVertexData[2] = new StreakVertex(unscaledviewEnd - offset * mySize, new Vector2(1.0f * xScale, 0.0f), endZ);
            myVertexData[3] = new StreakVertex(unscaledviewEnd + offset * mySize, new Vector2(1.0f * xScale, 1.0f), endZ);

            aSeg = new StreakSegment(myVertexData, myTexture, myOverlayTexture, myColor);

            return false;
        }
    }
}
