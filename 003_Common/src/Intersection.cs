/*
 * Ray-triangle intersection by the Möller-Trumbore method. It solves for the barycentric
 * coordinates u and v and the ray parameter t using edge cross and dot products, then returns t,
 * or null on a miss.
 */
using Microsoft.Xna.Framework;

namespace Common
{
    public class Intersection
    {
        /// <summary>
        /// result is the hit distance in multiples of the length of ray.Direction, so it equals
        /// world distance only for a unit direction; hits on either face of the triangle count.
        /// </summary>
        public static void RayIntersectsTriangle(ref Ray ray, ref Vector3 vertex1, ref Vector3 vertex2, ref Vector3 vertex3, out float? result)
        {
            Vector3 edge1;
            Vector3.Subtract(ref vertex2, ref vertex1, out edge1);
            Vector3 edge2;
            Vector3.Subtract(ref vertex3, ref vertex1, out edge2);
            Vector3 directionCrossEdge2;
            Vector3.Cross(ref ray.Direction, ref edge2, out directionCrossEdge2);
            float determinant;
            Vector3.Dot(ref edge1, ref directionCrossEdge2, out determinant);
            
            // The bounds are the smallest positive float on each side of zero, so only a
            // determinant of exactly zero is rejected, which means a ray parallel to the
            // triangle's plane.
            if (determinant > -1.401298E-45f && determinant < float.Epsilon)
            {
                result = null;
                return;
            }
            float inverseDeterminant = 1f / determinant;
            Vector3 distanceVector;
            Vector3.Subtract(ref ray.Position, ref vertex1, out distanceVector);
            float triangleU;
            Vector3.Dot(ref distanceVector, ref directionCrossEdge2, out triangleU);
            triangleU *= inverseDeterminant;
            // u and v are barycentric coordinates; a hit needs u >= 0, v >= 0 and u + v <= 1.
            if (triangleU < 0f || triangleU > 1f)
            {
                result = null;
            }
            else
            {
                Vector3 distanceCrossEdge1;
                Vector3.Cross(ref distanceVector, ref edge1, out distanceCrossEdge1);
                float triangleV;
                Vector3.Dot(ref ray.Direction, ref distanceCrossEdge1, out triangleV);
                triangleV *= inverseDeterminant;
                if (triangleV < 0f || triangleU + triangleV > 1f)
                {
                    result = null;
                }
                else
                {
                    float num;
                    Vector3.Dot(ref edge2, ref distanceCrossEdge1, out num);
                    num *= inverseDeterminant;
                    // A negative t means the triangle lies behind the ray origin; t = 0 counts as
                    // a hit.
                    if (num < 0f)
                    {
                        result = null;
                    }
                    else
                    {
                        result = num;
                    }
                }
            }
        }
    }
}
