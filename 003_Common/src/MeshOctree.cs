/*
 * Builds an octree over a mesh's triangles to speed up ray casts. Triangles are stored by value,
 * but their indices point into the MeshData vertex list, so those vertices must be in place before
 * Add and must not move afterwards. A leaf holds up to NodeTreshold triangles. The next Add splits
 * it into eight octants and pushes down every triangle that fits wholly inside one, leaving
 * straddling triangles at the branch. A ray query tests a node's own triangles, then recurses into
 * the children whose box the ray touches, keeping the nearest hit.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common
{
    public class MeshOctree
    {
        private Node myRoot;
        
        /// <summary>
        /// Leaf capacity and initial list size; the 101st triangle added to a leaf makes it split.
        /// </summary>
        private const int NodeTreshold = 100;
        private MeshData myData;

        public MeshOctree(BoundingSphere aSize, MeshData someData)
        {
            // The root box is the axis-aligned cube enclosing the sphere. A leaf stores any
            // triangle it is given, so triangles outside this box still land in the root.
            BoundingBox box = new BoundingBox(
                                  aSize.Center - Vector3.One * aSize.Radius,
                                  aSize.Center + Vector3.One * aSize.Radius
                                  );

            myData = someData;
            myRoot = new Node(someData, box);
        }

        public void Add(Triangle aTriangle)
        {
            myRoot.Add(aTriangle);
        }

        public void RenderDebug(DebugRenderer aRenderer)
        {
            myRoot.RenderDebug(aRenderer);
        }

        public CollisionData GetYAtPosition(Vector3 aPosition)
        {
            // Casts straight down from one unit above aPosition; Vector3.Down has unit length, so
            // Distance is in world units. Example: a surface 0.5 below aPosition gives Distance
            // 1.5.
            Ray ray = new Ray(aPosition + Vector3.Up, Vector3.Down);
            return PerformRayIntersection(ray);
        }

        public CollisionData PerformRayIntersection(Ray aRay)
        {
            CollisionData collision = new CollisionData();
            collision.Init();
            myRoot.PerformRayIntersection(aRay, ref collision);
            // CollisionPosition is filled only when some triangle was hit.
            if (collision.Distance != CollisionData.ourDefaultDistance)
            {
                collision.CollisionPosition = aRay.Position + aRay.Direction * collision.Distance;
            }

            return collision;
        }

        class Node
        {
            private Type myType;
            /// <summary>
            /// Leaves hold their triangles here; branches keep only the triangles that fit in no
            /// child.
            /// </summary>
            List<Triangle> myTriangles;
            BoundingBox myBox;
            MeshData myData;
            /// <summary>
            /// Holds eight children once the node has split; null while it is a leaf.
            /// </summary>
            private Node[] myChilds;


            public Node(MeshData someData, BoundingBox aBox)
            {
                myData = someData;
                myType = Type.Leaf;
                myTriangles = new List<Triangle>(NodeTreshold);
                myBox = aBox;
            }


            public Node(MeshData someData, List<Triangle> someTriangles, BoundingBox aBox)
            {
                myData = someData;
                myType = Type.Leaf;
                myTriangles = someTriangles;
                myBox = aBox;
            }

            /// <summary>
            /// True only when all three vertices lie inside the box, so a triangle crossing a
            /// boundary fits no child.
            /// </summary>
            public bool Contains(Triangle aTriangle)
            {
                if (myBox.Contains(myData.myVertexes[aTriangle.myIndex[0]]) == ContainmentType.Contains &&
                    myBox.Contains(myData.myVertexes[aTriangle.myIndex[1]]) == ContainmentType.Contains &&
                    myBox.Contains(myData.myVertexes[aTriangle.myIndex[2]]) == ContainmentType.Contains
                    )
                {
                    return true;
                }

                return false;
            }

            public bool Contains(Ray aRay)
            {
                return myBox.Intersects(aRay).HasValue;
            }

            public void Add(Triangle aTriangle)
            {
                if (myType == Type.Leaf)
                {
                    // Splitting is lazy: a full leaf splits only when one more triangle arrives.
                    if (myTriangles.Count < NodeTreshold)
                    {
                        myTriangles.Add(aTriangle);
                    }
                    else
                    {
                        SplitNode();
                        // After SplitNode the node is a branch, so this call takes the branch
                        // path.
                        Add(aTriangle); // kind of recursive
                    }
                }
                else
                {
                    for (int i = 0; i < myChilds.Length; i++)
                    {
                        // The first child, in GetCorners order, that fully contains the triangle
                        // takes it; if none does, the triangle stays at this node.
                        if (myChilds[i].Contains(aTriangle))
                        {
                            myChilds[i].Add(aTriangle);
                            return;
                        }
                    }

                    myTriangles.Add(aTriangle);
                }
            }

            void SplitNode()
            {
                myType = Type.Branch;
                Vector3[] corners = myBox.GetCorners();
                // Each child box spans from one corner of this box to its centre. CreateFromPoints
                // orders min and max, so all eight octants come out valid.
                Vector3 middle = (myBox.Max + myBox.Min) / 2;
                myChilds = new Node[8];
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector3[] points = { corners[i], middle };
                    myChilds[i] = new Node(myData, BoundingBox.CreateFromPoints(points));
                }

                for (int i = 0; i < myTriangles.Count; i++)
                {
                    for (int j = 0; j < myChilds.Length; j++)
                    {
                        if (myChilds[j].Contains(myTriangles[i]))
                        {
                            // Children receive at most the 100 triangles held here, so none of
                            // them splits during this loop.
                            myChilds[j].Add(myTriangles[i]);
                            // Removing an item shifts the list, so i is stepped back to test the
                            // element that moved into slot i.
                            myTriangles.RemoveAt(i);
                            i--;
                            break;
                        }
                    }
                }
            }

            public enum Type
            {
                Leaf,
                Branch
            }

            internal void RenderDebug(DebugRenderer aRenderer)
            {
                // Children are drawn first, then this node's own triangles, each as three edge
                // lines.
                if (myType == Type.Branch)
                {
                    for (int i = 0; i < myChilds.Length; i++)
                    {
                        myChilds[i].RenderDebug(aRenderer);
                    }
                }

                for (int i = 0; i < myTriangles.Count; i++)
                {
                    Triangle tri = myTriangles[i];

                    aRenderer.RenderDebugLine2(myData.myVertexes[tri.myIndex[0]], myData.myVertexes[tri.myIndex[1]],
                                              new Vector4(255, 0, 0, 255));
                    aRenderer.RenderDebugLine2(myData.myVertexes[tri.myIndex[1]], myData.myVertexes[tri.myIndex[2]],
                                              new Vector4(255, 0, 0, 255));
                    aRenderer.RenderDebugLine2(myData.myVertexes[tri.myIndex[2]], myData.myVertexes[tri.myIndex[0]],
                                              new Vector4(255, 0, 0, 255));
                }
            }

            internal void PerformRayIntersection(Ray aRay, ref CollisionData someCollision)
            {
                // A node's own triangles are always tested, including the root's when the ray
                // misses the root box.
                for (int i = 0; i < myTriangles.Count; i++)
                {
                    Vector3 p0 = myData.myVertexes[myTriangles[i].myIndex[0]];
                    Vector3 p1 = myData.myVertexes[myTriangles[i].myIndex[1]];
                    Vector3 p2 = myData.myVertexes[myTriangles[i].myIndex[2]];
                    float? intersection;
                    Intersection.RayIntersectsTriangle(ref aRay, ref p0, ref p1, ref p2, out intersection);
                    if (intersection != null && intersection < someCollision.Distance && intersection != null)
                    {
                        someCollision.Distance = intersection.Value;
                        // The stored normal is normalized here, unlike in MeshData.RayIntersects.
                        someCollision.CollisionNormal = Vector3.Normalize(myTriangles[i].myNormal);
                    }
                }

                // Children are visited whenever the ray touches their box, however far away an
                // earlier hit was; the distance comparison above still keeps the nearest result.
                if (myType == Type.Branch)
                {
                    for (int i = 0; i < myChilds.Length; i++)
                    {
                        if (myChilds[i].Contains(aRay))
                        {
                            myChilds[i].PerformRayIntersection(aRay, ref someCollision);
                        }
                    }
                }
            }
        }
    }
}
