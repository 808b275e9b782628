/*
 * Represents a convex region as a list of planes whose normals point outward: a point counts as
 * inside when DotCoordinate is at most zero for every plane. Planes are appended through AddPlane
 * or the AddSomePlanes overloads. The Contains and Intersects overloads test spheres, boxes and
 * points against each plane in turn and stop at the first plane that puts the shape wholly
 * outside. Clip cuts a closed polygon against the planes from index 2 onward, one plane at a time,
 * and feeds each pass's output edges into the next. NearPlaneIntersects looks only at plane 0, and
 * an empty plane list makes every Intersects overload return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;


namespace Nemesis3D
{
    public class BoundingVolume
    {
        /// <summary>
        /// Edge between two points. myRay starts at the first point and its direction is the
        /// unnormalized difference aPos2 - aPos1, so ray parameter 1 lands on the second point and
        /// myLength equals that direction's length.
        /// </summary>
        public struct LineSegment
        {
            public LineSegment(Vector3 aPos1, Vector3 aPos2)
            {
                aFirstPoint = aPos1;
                aSecondPoint = aPos2;

                myLength = (aPos1 - aPos2).Length();
                myRay = new Ray(aPos1, (aPos2 - aPos1));
            }

            public Ray myRay;
            public float myLength;

            public Vector3 aFirstPoint;
            public Vector3 aSecondPoint;
        }

        /// <summary>
        /// Planes are tested in list order. Clip skips indices 0 and 1 and NearPlaneIntersects uses
        /// only index 0, so the order in which planes are added matters.
        /// </summary>
        public List<Plane> myPlanes = new List<Plane>();

        public BoundingVolume()
        {
            myPlanes.Capacity = 30;
        }

        public BoundingVolume(List<Plane> somePlanes)
        {
            AddSomePlanes(somePlanes);
        }

        public void AddPlane(Plane aPlane)
        {
            myPlanes.Add(aPlane);
        }

        public void Clear()
        {
            myPlanes.Clear();
        }

        /// <summary>
        /// Copies the frustum's plane array in order, so when the list starts empty the frustum's
        /// plane indices carry over to myPlanes.
        /// </summary>
        public void AddSomePlanes(Frustum aFrustum)
        {
            for (int i = 0; i < aFrustum.myPlanes.Length; i++)
            {
                myPlanes.Add(aFrustum.myPlanes[i]);
            }
        }

        public void AddSomePlanes(List<Plane> somePlanes)
        {
            for (int i = 0; i < somePlanes.Count; i++)
            {
                myPlanes.Add(somePlanes[i]);
            }
        }
        public void AddSomePlanes(Plane[] somePlanes)
        {
            for (int i = 0; i < somePlanes.Length; i++)
            {
                myPlanes.Add(somePlanes[i]);
            }
        }

        /// <summary>
        /// The signed distance of the centre decides each plane. At or below -Radius the sphere
        /// lies wholly inside that plane and it is skipped; above +Radius it is wholly outside and
        /// Disjoint returns at once; anything between means it straddles. Example: radius 2 and
        /// distance -1 straddle, giving Intersects unless a later plane returns Disjoint.
        /// </summary>
        public ContainmentType Contains(BoundingSphere aBoundingSphere)
        {
            bool intersects = false;
            for (int i = 0; i < myPlanes.Count; i++)
            {
                float distance = myPlanes[i].DotCoordinate(aBoundingSphere.Center);

                if (distance <= -aBoundingSphere.Radius)
                {
                    continue;
                }

                if (distance > aBoundingSphere.Radius)
                {
                    return ContainmentType.Disjoint;
                }

                intersects = true;
            }

            return intersects ? ContainmentType.Intersects : ContainmentType.Contains;
        }

        /// <summary>
        /// Relies on BoundingBox.Intersects(Plane), where Front means the whole box is on the
        /// positive (outside) side. A straddling plane only clears result, and the loop goes on so
        /// that a later Front can still return Disjoint.
        /// </summary>
        public ContainmentType Contains(ref BoundingBox aBoundingBox)
        {
            bool result = true;

            for(int i = 0; i < myPlanes.Count; i++)
            {
                switch (aBoundingBox.Intersects(myPlanes[i]))
                {
                    //Disjoint
                    case PlaneIntersectionType.Front:
                        return ContainmentType.Disjoint;

                    case PlaneIntersectionType.Intersecting:
                        // break leaves the switch, not the for loop, so the remaining planes are
                        // still tested.
                        result = false;
                        break;
                    default:
                        continue;
                }
            }

            if(result == false)
            {
                return ContainmentType.Intersects;
            }

            return ContainmentType.Contains;
        }

        /// <summary>
        /// Returns false only when a single plane has the whole box in front of it. A box outside
        /// the region near an edge or corner, straddling each plane it is outside of, still returns
        /// true.
        /// </summary>
        public bool Intersects(BoundingBox aBoundingBox)
        {
            for (int i = 0; i < myPlanes.Count; i++)
            {
                PlaneIntersectionType result = aBoundingBox.Intersects(myPlanes[i]);

                if (result == PlaneIntersectionType.Front)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same single-plane rejection as the box test: the sphere is rejected only when
        /// its centre lies more than Radius in front of one plane.
        /// </summary>
        public bool Intersects(BoundingSphere aBoundingSphere)
        {
            for (int i = 0; i < myPlanes.Count; i++)
            {
                float d = myPlanes[i].DotCoordinate(aBoundingSphere.Center);
                if (d > aBoundingSphere.Radius)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A point exactly on a plane (distance 0) counts as inside.
        /// </summary>
        public bool Intersects(Vector3 aPosition)
        {
            for (int i = 0; i < myPlanes.Count; i++)
            {
                float d = myPlanes[i].DotCoordinate(aPosition);
                if (d > 0.0f)
                {
                    return false;
                }
            }

            return true;
        }

        //Test if ray length, aLength intersected plane
        //Request distance to plane
        private static bool ComputeIntersection(ref Plane plane, Ray aRay, float aLength, ref float aDist)
        {
            // Solves N·(P + t·Dir) + D = 0 for t, where t is measured in units of the unnormalized
            // segment vector.
            aDist = (-plane.D - Vector3.Dot(plane.Normal, aRay.Position)) / Vector3.Dot(plane.Normal, aRay.Direction);

            // Because |Dir| equals the segment length, t·|Dir| < aLength means t < 1. The hit must
            // therefore lie between the first point (inclusive) and the second (exclusive). A ray
            // parallel to the plane divides by zero, and the resulting infinity or NaN fails this
            // test.
            return (aDist >= 0 && aDist * aRay.Direction.Length() < aLength);
        }

        //Contains tells if segment is disjoint,intersecting or contained by plane
        private static ContainmentType Contains(Plane aPlane, ref LineSegment aSegment)
        {
            // Counts endpoints strictly in front of the plane: 0 gives Contains, 1 gives
            // Intersects (the segment crosses), and 2 gives Disjoint. An endpoint lying exactly on
            // the plane counts as inside.
            int amount = 0;
            if (aPlane.DotCoordinate(aSegment.aFirstPoint) > 0.0f)
            {
                amount += 1;
            }

            if (aPlane.DotCoordinate(aSegment.aSecondPoint) > 0.0f)
            {
                amount += 1;
            }

            if (amount == 0)
            {
                return ContainmentType.Contains;
            }
            else if (amount == 1)
            {
                return ContainmentType.Intersects;
            }

            return ContainmentType.Disjoint;
        }

        /// <summary>
        /// Treats the first four positions as a closed quad, with edge 3 wrapping back to 0, and
        /// reports whether any edge has one endpoint on each side of plane 0. Needs at least four
        /// positions and at least one plane; a quad wholly on one side returns false.
        /// </summary>
        public bool NearPlaneIntersects(Vector3[] somePositions)
        {
            for (int i = 0; i < 4; i++)
            {
                LineSegment line = new LineSegment(somePositions[i], somePositions[(i + 1) % 4]);

                ContainmentType result = Contains(myPlanes[0], ref line);

                if (result == ContainmentType.Intersects)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves whichever endpoint lies in front of the plane onto the crossing point, checking
        /// the first point before the second. The segment stays unchanged when ComputeIntersection
        /// finds no crossing, and myLength and the ray direction keep their original values.
        /// </summary>
        private static void Clip(Plane aPlane, ref LineSegment aSegment)
        {
            float dist = 0;
            if (ComputeIntersection(ref aPlane, aSegment.myRay, aSegment.myLength, ref dist))
            {
                if (aPlane.DotCoordinate(aSegment.aFirstPoint) > 0.0f)
                {
                    // dist is measured from the original ray start, so the new point is computed
                    // before the ray's position is moved onto it.
                    aSegment.aFirstPoint = aSegment.myRay.Position + (aSegment.myRay.Direction * dist);

                    aSegment.myRay.Position = aSegment.aFirstPoint;
                    return;
                }

                if (aPlane.DotCoordinate(aSegment.aSecondPoint) > 0.0f)
                {
                    aSegment.aSecondPoint = (aSegment.myRay.Position + (aSegment.myRay.Direction * dist));
                }
            }
        }

        /// <summary>
        /// Scratch edge list kept per instance and cleared at the start of each Clip call, so edges
        /// from one call never carry into the next.
        /// </summary>
        List<LineSegment> lines = new List<LineSegment>();
        /// <summary>
        /// Clips a closed polygon plane by plane, starting at index 2. An edge wholly inside adds
        /// its first point; a crossing edge adds its inside or clipped start and, when its end was
        /// outside, the exit point; an edge wholly outside adds nothing. Example: triangle A, B, C
        /// with only B outside gives A, exit on AB, entry on BC, C. With two or fewer planes,
        /// someClippedPositions is left as passed in.
        /// </summary>
        public void Clip(ref Vector3[] somePositions, ref List<Vector3> someClippedPositions)
        {
            lines.Clear();

            for (int i = 0; i < somePositions.Length; i++)
            {
                lines.Add(new LineSegment(somePositions[i], somePositions[(i + 1) % somePositions.Length]));
            }

            for (int j = 2; j < myPlanes.Count; j++)
            {
                // The output list is rebuilt for every plane, so only the last plane's result
                // remains when the method returns.
                someClippedPositions.Clear();

                for (int i = 0; i < lines.Count; i++)
                {
                    LineSegment segment = lines[i];

                    ContainmentType result = Contains(myPlanes[j], ref segment);

                    if (result == ContainmentType.Contains)
                    {
                        someClippedPositions.Add(segment.aFirstPoint);
                    }

                    if (result == ContainmentType.Intersects)
                    {
                        Vector3 previous = segment.aSecondPoint;
                        Clip(myPlanes[j], ref segment);
                        someClippedPositions.Add(segment.aFirstPoint);

                        if (previous != segment.aSecondPoint)
                        {
                            someClippedPositions.Add(segment.aSecondPoint);
                        }
                    }
                }

                lines.Clear();

                // Each pass removes one vertex that equals its successor (wrapping from last to
                // first), then rescans from the start until none remain, so runs of repeated
                // points collapse to one.
                bool isDone = false;
                do
                {
                    isDone = false;
                    for (int i = 0; i < someClippedPositions.Count; i++)
                    {
                        if (someClippedPositions[i] == someClippedPositions[(i + 1) % someClippedPositions.Count])
                        {
                            someClippedPositions.RemoveAt(i);
                            isDone = true;
                            break;
                        }
                    }
                }
                while (isDone);

                if (someClippedPositions.Count > 1 && someClippedPositions[someClippedPositions.Count - 1] == someClippedPositions[0])
                {
                    someClippedPositions.RemoveAt(someClippedPositions.Count - 1);
                }

                // The cleaned polygon becomes the edge list for the next plane. An empty result
                // leaves no edges, so every later plane also produces nothing.
                for (int i = 0; i < someClippedPositions.Count; i++)
                {
                    lines.Add(new LineSegment(someClippedPositions[i], someClippedPositions[(i + 1) % someClippedPositions.Count]));
                }
            }
        }
    }
}
