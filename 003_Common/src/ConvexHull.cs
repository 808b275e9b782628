/*
 * Builds an expanded convex hull of a mesh and, recursively, of each child mesh, writing the
 * result into a new MeshData. The constructor first merges vertices closer than 0.05, then, for
 * more than four vertices, grows a hull from a tetrahedron: each Step takes the next face in
 * myFaces, finds the faces its furthest outside vertex lies in front of, replaces them with a fan
 * of faces to their border, and hands their outside vertices on. Face corners are hull slots in
 * myVertices, while outside sets, furthestVertex and GetSignedDistance use source vertex indices,
 * which myVertices maps slots to. Finally valid faces become triangles and each hull vertex is
 * pushed out along its averaged normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Common
{
    public class ConvexHull
    {
        /// <summary>
        /// Clones the source before CleanupMesh edits its vertex and triangle lists. The output
        /// keeps the source's bounds, flags, name and transformation node but receives new
        /// geometry.
        /// </summary>
        public ConvexHull(MeshData aSourceMesh, float anExpansion)
        {
            mySourceMesh = aSourceMesh.Clone();
            myOutputMesh = new MeshData();
            myOutputMesh.myBoundingSphere = mySourceMesh.myBoundingSphere;
            myOutputMesh.myIsLethalFlag = mySourceMesh.myIsLethalFlag;
            myOutputMesh.myIsReflectiveFlag = mySourceMesh.myIsReflectiveFlag;
            myOutputMesh.myName = mySourceMesh.myName;
            myOutputMesh.myRealBoundingBox = mySourceMesh.myRealBoundingBox; ;
            myOutputMesh.myRealBoundingSphere = mySourceMesh.myRealBoundingSphere;
            myOutputMesh.myTransformationNode = mySourceMesh.myTransformationNode;

            myOutputMesh.myChildNodes = new List<MeshData>();

            //Remove all the dupes
            CleanupMesh();

            // Children are hulled with a fixed expansion of 0.75 rather than anExpansion, and any
            // valid child marks this hull valid.
            for (int i = 0; i < mySourceMesh.myChildNodes.Count; i++)
            {
                ConvexHull nextHull = new ConvexHull(mySourceMesh.myChildNodes[i], 0.75f);
                myIsValid |= nextHull.myIsValid;
                myOutputMesh.myChildNodes.Add(nextHull.myOutputMesh);
            }

            // Counts vertices after duplicate removal; four or fewer are copied through unchanged
            // by TransferMesh.
            if (mySourceMesh.myVertexes.Count > 4)
            {
                BuildMesh();

                ConvertToOutput(anExpansion);
            }
            else
            {
                TransferMesh();
            }

        }
        #region Outputting
        private void TransferMesh()
        {
            myOutputMesh.myVertexes = new List<Vector3>();
            myOutputMesh.myTriangles = new List<Triangle>();
            myOutputMesh.myVertexes.AddRange(mySourceMesh.myVertexes);
            myOutputMesh.myTriangles.AddRange(mySourceMesh.myTriangles);
        }
        /// <summary>
        /// Runs Step until the face cursor passes the end of myFaces. Faces added during a step are
        /// appended, so later steps process them too. If InitializeBuild found no vertex off the
        /// first triangle's plane, myFaces stays empty and the loop never runs.
        /// </summary>
        void BuildMesh()
        {
            InitializeBuild();
            bool next = true;
            while (next && myIsValid == true && myFaces.Count > 0)
            {
                next = Step();
            }
        }
        /// <summary>
        /// The output keeps every cleaned source vertex, including interior ones no hull face uses;
        /// those get a zero normal and are not moved.
        /// </summary>
        void ConvertToOutput(float anExpansion)
        {
            myOutputMesh.myVertexes = new List<Vector3>();
            List<Vector3> normalBuffer = new List<Vector3>();
            myOutputMesh.myTriangles = new List<Triangle>();
            myOutputMesh.myVertexes.AddRange(mySourceMesh.myVertexes);

            for (int i = 0; i < myOutputMesh.myVertexes.Count; i++)
            {
                normalBuffer.Add(Vector3.Zero);
            }

            for (int i = 0; i < myFaces.Count; i++)
            {
                if (myFaces[i].isValid)
                {
                    // Face corners are hull slots, so myVertices maps each to its source index
                    // before the face normal is summed there.
                    normalBuffer[(int)myVertices[(int)myFaces[i].vertices[0]]] += myFaces[i].normal;
                    normalBuffer[(int)myVertices[(int)myFaces[i].vertices[1]]] += myFaces[i].normal;
                    normalBuffer[(int)myVertices[(int)myFaces[i].vertices[2]]] += myFaces[i].normal;
                }
            }

            for (int i = 0; i < myOutputMesh.myVertexes.Count; i++)
            {
                // Only vertices touched by a valid face have a non-zero sum, so zero vectors are
                // never normalized.
                if (normalBuffer[i].LengthSquared() > 0)
                {
                    normalBuffer[i] = Vector3.Normalize(normalBuffer[i]);
                }
            }

            for (int i = 0; i < myOutputMesh.myVertexes.Count; i++)
            {
                Vector3 nextVertex = myOutputMesh.myVertexes[i];
                // A vertex shared by faces with normals (1,0,0) and (0,1,0) moves anExpansion
                // along about (0.707,0.707,0).
                nextVertex += (normalBuffer[i] * anExpansion);
                myOutputMesh.myVertexes[i] = nextVertex;
            }

            for (int i = 0; i < myFaces.Count; i++)
            {
                // Replaced faces are flagged invalid but stay in myFaces, so this filter leaves
                // only the final hull.
                if (myFaces[i].isValid)
                {
                    Triangle nextTriangle = new Triangle();
                    nextTriangle.myNormal = myFaces[i].normal;
                    nextTriangle.myIndex = new int[3];
                    nextTriangle.myIndex[0] = (int)myVertices[(int)myFaces[i].vertices[0]];
                    nextTriangle.myIndex[1] = (int)myVertices[(int)myFaces[i].vertices[1]];
                    nextTriangle.myIndex[2] = (int)myVertices[(int)myFaces[i].vertices[2]];
                    myOutputMesh.myTriangles.Add(nextTriangle);
                }
            }
        }
        #endregion
        #region Building Initializes

        /// <summary>
        /// Merges vertices closer than 0.05, keeping whichever of a pair lies nearer the centroid,
        /// and renumbers triangle indices so they keep pointing at the same positions.
        /// </summary>
        void CleanupMesh()
        {
            Vector3 acenter = Vector3.Zero;


            for (int i = 0; i < mySourceMesh.myVertexes.Count; i++)
            {
                acenter += mySourceMesh.myVertexes[i];
            }

            acenter /= (float)mySourceMesh.myVertexes.Count;

            for (int i = 0; i < mySourceMesh.myVertexes.Count; i++)
            {

                Vector3 nextVertex = mySourceMesh.myVertexes[i];
                for (int j = i + 1; j < mySourceMesh.myVertexes.Count; j++)
                {
                    Vector3 otherVertex = mySourceMesh.myVertexes[j];
                    float distance = (nextVertex - otherVertex).Length();
                    if (distance < 0.05f)
                    {
                        bool foundDupe = false;
                        int vertexToKeep = i;
                        int vertexToRemove = j;


                        // If i is the farther one it is removed, and j then shifts down to j - 1,
                        // which is why that index is kept. Example: i 2 and j 5 leave the kept
                        // vertex at 4; triangle indices 2 and 5 become 4, and 3 becomes 2.
                        if (((nextVertex - acenter).LengthSquared() > (otherVertex - acenter).LengthSquared()))
                        {
                            vertexToKeep = j - 1;
                            vertexToRemove = i;
                            mySourceMesh.myVertexes.RemoveAt(i);
                            // Stepping i back and breaking makes the outer loop test the vertex
                            // now at index i against all later ones.
                            i--;
                            foundDupe = true;
                        }
                        else
                        {
                            mySourceMesh.myVertexes.RemoveAt(j);
                            // Stepping j back re-tests the vertex that slid into slot j.
                            j--;
                        }
                        

                        

                        for (int x = 0; x < mySourceMesh.myTriangles.Count; x++)
                        {
                            Triangle nextTriangle = mySourceMesh.myTriangles[x];
                            for (int k = 0; k < 3; k++)
                            {
                                if (nextTriangle.myIndex[k] == vertexToRemove)
                                {
                                    nextTriangle.myIndex[k] = vertexToKeep;
                                }
                                else
                                {
                                    // Indices above the removed one drop by one to follow
                                    // RemoveAt.
                                    if (nextTriangle.myIndex[k] > vertexToRemove)
                                    {
                                        nextTriangle.myIndex[k] = nextTriangle.myIndex[k] - 1;
                                    }
                                }
                            }
                            mySourceMesh.myTriangles[x] = nextTriangle;
                        }
                        if (foundDupe)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Seeds the hull with a tetrahedron made of the first source triangle plus the vertex
        /// farthest from its plane, then places each remaining vertex into the outside set of one
        /// face. Needs at least one triangle. If every vertex lies on that plane, it returns with
        /// no faces and myIsValid unchanged.
        /// </summary>
        void InitializeBuild()
        {
            Triangle initialTriangle = mySourceMesh.myTriangles[0];
            Plane initialPlane = new Plane(mySourceMesh.myVertexes[initialTriangle.myIndex[0]],
                mySourceMesh.myVertexes[initialTriangle.myIndex[1]],
                mySourceMesh.myVertexes[initialTriangle.myIndex[2]]);
            int furthestIndex = -1;
            float furthestDist = 0;
            for (int i = 0; i < mySourceMesh.myVertexes.Count; i++)
            {
                Vector3 vertex = mySourceMesh.myVertexes[i];
                float distance = initialPlane.DotCoordinate(vertex);
                // Comparing absolute values lets a vertex on either side be chosen; strictly
                // greater keeps the first among equals and leaves -1 when all lie on the plane.
                if(Math.Abs(distance) > Math.Abs(furthestDist))
                {
                    furthestDist = distance;
                    furthestIndex = i;
                }
            }

            if (furthestIndex == -1)
            {
                return;
            }
            //Transform the vertices into pure mesh data so we can work on them easily
            TypedId<Vertex> v1 = AddVertex((TypedId<Vertex>)initialTriangle.myIndex[0]);
            TypedId<Vertex> v2 = AddVertex((TypedId<Vertex>)initialTriangle.myIndex[1]);
            TypedId<Vertex> v3 = AddVertex((TypedId<Vertex>)initialTriangle.myIndex[2]);
            TypedId<Vertex> v4 = AddVertex((TypedId<Vertex>)furthestIndex);

            // The centroid of the four corners lies inside the tetrahedron, so winding each face
            // against it points every normal outward.
            Vertex[] allVertexes = { GetVertexData(myVertices[(int)v1]), GetVertexData(myVertices[(int)v2]), GetVertexData(myVertices[(int)v3]), GetVertexData(myVertices[(int)v4]) };

            Vector3 vCentroid = CalculateCentroid(allVertexes);

            TypedId<Face> f1 = AddFace(v1, v2, v3);
            SetFaceVertexWindingOrder(f1, vCentroid);

            CalculateFaceNormal(f1);


            TypedId<Face> f2 = AddFace(v2, v3, v4);
            SetFaceVertexWindingOrder(f2, vCentroid);

            CalculateFaceNormal(f2);

            TypedId<Face> f3 = AddFace(v3, v4, v1);
            SetFaceVertexWindingOrder(f3, vCentroid);

            CalculateFaceNormal(f3);

            TypedId<Face> f4 = AddFace(v4, v1, v2);
            SetFaceVertexWindingOrder(f4, vCentroid);

            CalculateFaceNormal(f4);


            // Each face borders the other three, so these six calls fill all twelve neighbour
            // slots; slot order does not follow edge order.
            ConnectFace(f1, f2);
            ConnectFace(f1, f3);
            ConnectFace(f1, f4);
            ConnectFace(f2, f3);
            ConnectFace(f2, f4);
            ConnectFace(f4, f3);

            // Source indices already placed, so each vertex belongs to at most one outside set,
            // that of the first face it lies in front of.
            List<uint> dagnabbitSameVerticesAgain = new List<uint>();

            for (int i = 0; i < myFaces.Count; i++)
            {
                float furthestDistance = 0;
                Face initialFace = myFaces[i];
                if (initialFace.isValid == false)
                {
                    continue;
                }
                initialFace.outsideSet.Clear();
                for (uint j = 0; j < mySourceMesh.myVertexes.Count; j++)
                {
                    // Skips the face's own corners by comparing source indices through myVertices.
                    if ((int)(myVertices[(int)initialFace.vertices[0]]) == j ||
                        (int)(myVertices[(int)initialFace.vertices[1]]) == j ||
                        (int)(myVertices[(int)initialFace.vertices[2]]) == j)
                    {
                        continue;
                    }

                    if (dagnabbitSameVerticesAgain.Contains(j))
                    {
                        continue;
                    }
                    float distance = GetSignedDistance((TypedId<Vertex>)j, (TypedId<Face>)i);

                    // Only points strictly in front qualify. The first one beats the starting 0,
                    // so a non-empty set always has its furthestVertex taken from the set.
                    if (distance > 0)
                    {
                        initialFace.outsideSet.Add((TypedId<Vertex>)j);
                        dagnabbitSameVerticesAgain.Add(j);
                        if (distance > furthestDistance)
                        {
                            furthestDistance = distance;
                            initialFace.furthestVertex = (TypedId<Vertex>)j;
                        }
                    }
                }
                // Face is a struct copied out of the list; outsideSet is shared, but
                // furthestVertex must be written back.
                myFaces[i] = initialFace;
            }
            myCurrentProcessedFace = (TypedId<Face>)0;
            myIsValid = true;
        }

        /// <summary>
        /// Expands the face at myCurrentProcessedFace, then returns whether faces remain after
        /// advancing the cursor. Faces that are invalid or have no outside points are passed over.
        /// </summary>
        public bool Step()
        {
            Face currentFace = myFaces[(int)myCurrentProcessedFace];
            if (currentFace.isValid == false)
            {
                return AdvanceAndContinue();
            }
            if (currentFace.outsideSet.Count == 0)
            {
                return AdvanceAndContinue();
            }

            List<TypedId<Face>> visibleList = new List<TypedId<Face>>();
            List<TypedId<Face>> markList = new List<TypedId<Face>>();
            TypedId<Vertex> furthestVertex = currentFace.furthestVertex;

            visibleList.Add(myCurrentProcessedFace);
            markList.Add(myCurrentProcessedFace);


            // Breadth-first walk from the current face, collecting every face reachable through
            // visible faces that has the furthest vertex in front of it; markList stops any face
            // being tested twice.
            for (int i = 0; i < visibleList.Count; i++)
            {
                TypedId<Face> nextFace = visibleList[i];
                for (int j = 0; j < 3; j++)
                {
                    TypedId<Face> nextNeighbour = myFaces[(int)nextFace].neighbours[j];
                    // An unlinked neighbour slot leaves this face unexpanded and moves the cursor
                    // on.
                    if (nextNeighbour == InvalidFaceIndex)
                    {
                        return AdvanceAndContinue();
                    }
                    if (!markList.Contains(nextNeighbour))
                    {
                        markList.Add(nextNeighbour);

                        float distance = GetSignedDistance(furthestVertex, nextNeighbour);
                        if (distance > 0)
                        {
                            visibleList.Add(nextNeighbour);
                        }
                    }
                }
            }

            // Gives the furthest source vertex a hull slot so the new faces can reference it.
            TypedId<Vertex> newVertex = AddVertex(currentFace.furthestVertex);
            Vector3 centroid = Vector3.Zero;
            // Ridges are the edges between visible faces and faces that stay, and their corners'
            // centroid is the inside reference for winding.
            List<Ridge> border = new List<Ridge>(GetRigdesFromVisibleList(visibleList, out centroid));

            List<TypedId<Face>> newFaces = new List<TypedId<Face>>();
            for (int i = 0; i < border.Count; i++)
            {
                Ridge nextRidge = border[i];
                // Fans a new face from each ridge to the new vertex, wound so its normal points
                // away from the ridge centroid.
                TypedId<Face> newFace = AddFace(nextRidge.vertices[0], nextRidge.vertices[1], newVertex);
                SetFaceVertexWindingOrder(newFace, centroid);
                CalculateFaceNormal(newFace);

                Face faceToLink = myFaces[(int)nextRidge.faceToLinkWith];
                Face newFaceData = myFaces[(int)newFace];

                // The kept face's slot that pointed at the visible face now points at the new one,
                // and slot 0 of the new face points back.
                faceToLink.neighbours[nextRidge.linkSlot] = newFace;
                newFaceData.neighbours[0] = nextRidge.faceToLinkWith;

                myFaces[(int)nextRidge.faceToLinkWith] = faceToLink;
                myFaces[(int)newFace] = newFaceData;
                newFaces.Add(newFace);
            }
            // Links the new faces to each other. Two faces sharing two hull slots share an edge,
            // and the Contains check skips pairs already linked from the other side.
            for (int j = 0; j < newFaces.Count; j++)
            {
                TypedId<Face> nextFace = newFaces[j];
                Face faceData = myFaces[(int)nextFace];
                for (int i = 0; i < newFaces.Count; i++)
                {
                    TypedId<Face> otherNextFace = newFaces[i];
                    if (nextFace == otherNextFace)
                    {
                        continue;
                    }
                    Face otherFaceData = myFaces[(int)otherNextFace];
                    if (!otherFaceData.neighbours.Contains(nextFace))
                    {
                        ushort matches = 0;
                        for (int k = 0; k < 3; k++)
                        {
                            if ((int)faceData.vertices[k] == (int)otherFaceData.vertices[0] ||
                                (int)faceData.vertices[k] == (int)otherFaceData.vertices[1] ||
                                (int)faceData.vertices[k] == (int)otherFaceData.vertices[2])
                            {
                                matches++;
                            }
                        }

                        if (matches == 2)
                        {
                            ConnectFace(nextFace, otherNextFace);
                        }
                    }
                }

            }


            // Outside points already given to a new face, so each goes to at most one.
            List<TypedId<Vertex>> allTheSameVerticesWithSpecialFuncs = new List<TypedId<Vertex>>();


            for (int i = 0; i < newFaces.Count; i++)
            {
                float furthestDistance = 0;
                Face initialFace = myFaces[(int)newFaces[i]];

                for (int j = 0; j < visibleList.Count; j++)
                {
                    Face visibleFace = myFaces[(int)visibleList[j]];
                    for (int k = 0; k < visibleFace.outsideSet.Count; k++)
                    {

                        // The furthest vertex is now a hull corner and leaves the outside sets.
                        if(visibleFace.outsideSet.ElementAt(k) == furthestVertex)
                        {
                            continue;
                        }
                        if (allTheSameVerticesWithSpecialFuncs.Contains(visibleFace.outsideSet.ElementAt(k)))
                        {
                            continue;
                        }
                        float distance = GetSignedDistance(visibleFace.outsideSet.ElementAt(k), newFaces[i]);

                        // Points in front of no new face lie inside the grown hull and are
                        // dropped.
                        if (distance > 0)
                        {
                            initialFace.outsideSet.Add(visibleFace.outsideSet.ElementAt(k));
                            allTheSameVerticesWithSpecialFuncs.Add(visibleFace.outsideSet.ElementAt(k));
                            if (distance > furthestDistance)
                            {
                                furthestDistance = distance;
                                initialFace.furthestVertex = visibleFace.outsideSet.ElementAt(k);
                            }
                        }
                    }

                    // Visible faces stay in myFaces with isValid false, so face ids used in
                    // neighbour links never shift.
                    visibleFace.isValid = false;
                    myFaces[(int)visibleList[j]] = visibleFace;
                }
                myFaces[(int)newFaces[i]] = initialFace;
            }

            return AdvanceAndContinue();
        }

        /// <summary>
        /// Appends a source index and returns its hull slot; each call makes a new slot.
        /// </summary>
        private TypedId<Vertex> AddVertex(TypedId<Vertex> aVertexIndex)
        {
            myVertices.Add(aVertexIndex);
            return (TypedId<Vertex>)(myVertices.Count - 1);
        }

        private TypedId<Face> AddFace(TypedId<Vertex> aVertex1, TypedId<Vertex> aVertex2, TypedId<Vertex> aVertex3)
        {
            Face newFace = new Face(aVertex1, aVertex2, aVertex3);

            myFaces.Add(newFace);
            return (TypedId<Face>)(myFaces.Count - 1);
        }

        /// <summary>
        /// Swaps the last two corners when aBehindPoint lies in front of the cross-product normal,
        /// reversing that normal so it faces away from the point.
        /// </summary>
        private void SetFaceVertexWindingOrder(TypedId<Face> aFaceIndex, Vector3 aBehindPoint)
        {
            Face faceToWind = myFaces[(int)aFaceIndex];

            Vertex[] faceVertexData = { GetVertexData(myVertices[(int)faceToWind.vertices[0]]), 
                                        GetVertexData(myVertices[(int)faceToWind.vertices[1]]),
                                        GetVertexData(myVertices[(int)faceToWind.vertices[2]])};

            Vector3 edge1 = faceVertexData[1].position - faceVertexData[0].position;
            Vector3 edge2 = faceVertexData[2].position - faceVertexData[0].position;


            Vector3 normal = Vector3.Cross(edge1, edge2);
            normal.Normalize();

            float projectedDistance = Vector3.Dot(normal, aBehindPoint - faceVertexData[0].position);

            if (projectedDistance > 0)
            {
                TypedId<Vertex> vertexToSwap = faceToWind.vertices[1];

                faceToWind.vertices[1] = faceToWind.vertices[2];
                faceToWind.vertices[2] = vertexToSwap;

                myFaces[(int)aFaceIndex] = faceToWind;
            }
        }


        private void CalculateFaceNormal(TypedId<Face> aFaceIndex)
        {
            Face faceToNormal = myFaces[(int)aFaceIndex];

            Vertex vertex1 = GetVertexData(myVertices[(int)faceToNormal.vertices[0]]);
            Vertex vertex2 = GetVertexData(myVertices[(int)faceToNormal.vertices[1]]);
            Vertex vertex3 = GetVertexData(myVertices[(int)faceToNormal.vertices[2]]);

            Vector3 edge1 = vertex2.position - vertex1.position;
            Vector3 edge2 = vertex3.position - vertex1.position;

            Vector3 normal = Vector3.Cross(edge1, edge2);
            normal.Normalize();

            // The offset d = -n·p makes n·x + d zero on the plane. With normal (0,1,0) and a
            // corner at y 2, d is -2, and a point at y 5 gets distance 3.
            float planeOffset = -Vector3.Dot(normal, vertex1.position);

            faceToNormal.normal = normal;
            faceToNormal.planeOffset = planeOffset;

            myFaces[(int)aFaceIndex] = faceToNormal;
            
        }


        /// <summary>
        /// Writes each face into the other's first empty neighbour slot; a face with no empty slot
        /// keeps its links as they were.
        /// </summary>
        private void ConnectFace(TypedId<Face> aFirstFace, TypedId<Face> aSecondFace)
        {
            bool firstSet = false;
            bool secondSet = false;

            Face firstFace = myFaces[(int)aFirstFace];
            Face secondFace = myFaces[(int)aSecondFace];

            for (int i = 0; i < 3; i++)
            {
                if (!firstSet)
                {
                    if (firstFace.neighbours[i] == InvalidFaceIndex)
                    {
                        firstFace.neighbours[i] = aSecondFace;
                        firstSet = true;
                    }
                }
                if (!secondSet)
                {
                    if (secondFace.neighbours[i] == InvalidFaceIndex)
                    {
                        secondFace.neighbours[i] = aFirstFace;
                        secondSet = true;
                    }
                }
                if (firstSet && secondSet)
                {
                    break;
                }
            }

            myFaces[(int)aFirstFace] = firstFace;
            myFaces[(int)aSecondFace] = secondFace;

        }
        #endregion
        #region utilities
        private Vertex GetVertexData(TypedId<Vertex> aVertexIndex)
        {
            return new Vertex(mySourceMesh.myVertexes[(int)aVertexIndex]);
        }
        /// <summary>
        /// Takes a source vertex index, not a hull slot. Positive results lie on the side the face
        /// normal points to.
        /// </summary>
        private float GetSignedDistance(TypedId<Vertex> aVertexIndex, TypedId<Face> aFaceIndex)
        {
            Face myFace = myFaces[(int)aFaceIndex];
            Vector3 point = GetVertexData(aVertexIndex).position;

            Vector3 normal = myFace.normal;
            float Offset = myFace.planeOffset;

            float distance = Vector3.Dot(normal, point) + Offset;

            return distance;
        }

        private Vector3 CalculateCentroid(Vertex[] someVertices)
        {
            Vector3 center = Vector3.Zero;
            for (int i = 0; i < someVertices.Length; i++)
            {
                center += someVertices[i].position;
            }

            return center / someVertices.Length;
        }

        #endregion

        #region Step functions
        /// <summary>
        /// Advances the face cursor and reports whether it still indexes a face.
        /// </summary>
        private bool AdvanceAndContinue()
        {
            myCurrentProcessedFace = (TypedId<Face>)(((int)myCurrentProcessedFace) + 1);
            if ((int)myCurrentProcessedFace < myFaces.Count)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each visible face and each neighbour outside the visible list, records their two
        /// shared corners, the neighbour, and the neighbour's slot that points back. Ridges without
        /// that back link are left out. Also returns the centroid of the distinct ridge corners.
        /// </summary>
        private List<Ridge> GetRigdesFromVisibleList(List<TypedId<Face>> aVisibleList, out Vector3 aCentroid)
        {
            List<Ridge> resultList = new List<Ridge>();
            for (int i = 0; i < aVisibleList.Count; i++)
            {
                Face currentFace = myFaces[(int)aVisibleList[i]];

                for (int j = 0; j < 3; j++)
                {
                    if (!aVisibleList.Contains(currentFace.neighbours[j]))
                    {
                        Face neighbourFace = myFaces[(int)currentFace.neighbours[j]];

                        Ridge nextRidge = new Ridge();
                        nextRidge.vertices = new TypedId<Vertex>[2];
                        nextRidge.faceToLinkWith = InvalidFaceIndex;
                        nextRidge.linkSlot = 0;
                        uint foundSharedVertex = 0;
                        for (uint k = 0; k < 3; k++)
                        {
                            if (currentFace.vertices[k] == neighbourFace.vertices[0] ||
                                currentFace.vertices[k] == neighbourFace.vertices[1] ||
                                currentFace.vertices[k] == neighbourFace.vertices[2])
                            {
                                // The first two shared corners form the ridge; their order does
                                // not matter because winding is set afterwards.
                                if (foundSharedVertex == 0)
                                {
                                    nextRidge.vertices[0] = currentFace.vertices[k];
                                }
                                else if (foundSharedVertex == 1)
                                {
                                    nextRidge.vertices[1] = currentFace.vertices[k];
                                }
                                foundSharedVertex++;
                            }
                        }

                        bool foundLinkSlot = false;
                        for (uint k = 0; k < 3; k++)
                        {
                            if (neighbourFace.neighbours[k] == aVisibleList[i])
                            {
                                nextRidge.linkSlot = k;
                                foundLinkSlot = true;
                            }
                        }
                        nextRidge.faceToLinkWith = currentFace.neighbours[j];

                        if (foundLinkSlot == true)
                        {
                            resultList.Add(nextRidge);
                        }

                    }
                }
            }

            List<TypedId<Vertex>> allVertices = new List<TypedId<Vertex>>();

            for (int i = 0; i < resultList.Count; i++)
            {
                if (!allVertices.Contains(resultList[i].vertices[0]))
                {
                    allVertices.Add(resultList[i].vertices[0]);
                }
                if (!allVertices.Contains(resultList[i].vertices[1]))
                {
                    allVertices.Add(resultList[i].vertices[1]);
                }
            }

            Vertex[] allVertexData = new Vertex[allVertices.Count];
            for (int i = 0; i < allVertices.Count; i++)
            {
                allVertexData[i] = GetVertexData(myVertices[(int)allVertices.ElementAt(i)]);
            }

            aCentroid = CalculateCentroid(allVertexData);

            return resultList;
        }

        #endregion

        #region Datas
        struct Vertex
        {
            public Vector3 position;

            public Vertex(Vector3 aPosition)
            {
                position = aPosition;
            }
        }
        /// <summary>
        /// Face is a value type, so code copies it out of myFaces, edits it and stores it back; its
        /// arrays and outsideSet are shared by reference between copies.
        /// </summary>
        struct Face
        {
            public bool isValid;
            /// <summary>
            /// Corners are hull slots into myVertices.
            /// </summary>
            public TypedId<Vertex>[] vertices;
            public TypedId<Face>[] neighbours;
            public Vector3 normal;
            public float planeOffset;
            /// <summary>
            /// Source vertex indices in front of the face; furthestVertex is the one at the
            /// greatest distance.
            /// </summary>
            public List<TypedId<Vertex>> outsideSet;
            public TypedId<Vertex> furthestVertex;
            public Face(TypedId<Vertex> aVertex1, TypedId<Vertex> aVertex2, TypedId<Vertex> aVertex3)
            {
                isValid = true;
                vertices = new TypedId<Vertex>[3];
                vertices[0] = aVertex1;
                vertices[1] = aVertex2;
                vertices[2] = aVertex3;
                neighbours = new TypedId<Face>[3];
                neighbours[0] = InvalidFaceIndex;
                neighbours[1] = InvalidFaceIndex;
                neighbours[2] = InvalidFaceIndex;
                normal = Vector3.Zero;
                planeOffset = 0;
                outsideSet = new List<TypedId<Vertex>>();
                furthestVertex = (TypedId<Vertex>)0;
            }
        }

        struct Ridge
        {
            public TypedId<Vertex>[] vertices;
            public TypedId<Face> faceToLinkWith;
            public uint linkSlot;
        }


        /// <summary>
        /// Clone of the input that CleanupMesh edits; every vertex position is read from it.
        /// </summary>
        private MeshData mySourceMesh;
        public MeshData myOutputMesh;


        

        /// <summary>
        /// Maps each hull slot to a source vertex index.
        /// </summary>
        private List<TypedId<Vertex>> myVertices = new List<TypedId<Vertex>>();
        /// <summary>
        /// Every face ever created, including replaced ones, so indices never shift.
        /// </summary>
        private List<Face> myFaces = new List<Face>();

        /// <summary>
        /// Set by InitializeBuild and by valid child hulls; BuildMesh runs Step only while it is
        /// true.
        /// </summary>
        public bool myIsValid = false;

        /// <summary>
        /// Cursor that Step walks forward through myFaces.
        /// </summary>
        private TypedId<Face> myCurrentProcessedFace;

        private static TypedId<Vertex> InvalidVertexIndex = (TypedId<Vertex>)(-1);
        /// <summary>
        /// Marks an empty neighbour slot.
        /// </summary>
        private static TypedId<Face> InvalidFaceIndex = (TypedId<Face>)(-1);

        
        
        #endregion

    }
}
