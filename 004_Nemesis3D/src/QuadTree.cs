/*
 * Partitions instances over the X/Z plane: each node splits into four quadrants that keep the
 * node's full Y range. A node stores its instances in one list per environment id. Insertion
 * descends to the first child whose widened box fully contains the instance's sphere, and keeps
 * the instance at the current node otherwise; a node splits once it holds more than 20. The render
 * walks submit whole subtrees when a volume fully contains them, recurse when it intersects, and
 * skip disjoint ones. Before each environment's instances they call SetEnvironment, so the
 * collector receives every instance under its own environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public class QuadTreeNode
    {
        /// <summary>
        /// A childless node splits one level once myInstanceCount exceeds this.
        /// </summary>
        private const int ourGrowSize = 20;
        /// <summary>
        /// Incremented for each instance AddObject keeps at this node and decremented when
        /// RemoveObject finds one here.
        /// </summary>
        private int myInstanceCount;
        private BoundingSphere myBoundingSphere;
        /// <summary>
        /// Same X/Z extent as myBoundingBox but widened by 500 above and below. The parent's
        /// AddObject tests against it, so a sphere sticking out of the node's Y range can still
        /// descend into this child.
        /// </summary>
        private BoundingBox myAddLooseBoundingBox;

        public BoundingBox myBoundingBox;
        /// <summary>
        /// Used for culling by the render walks and for redistribution in Extend.
        /// </summary>
        public BoundingBox myLooseBoundingBox;
        private QuadTreeNode[] myChilds;

        /// <summary>
        /// One wrapper per environment id, created on demand by GetWrapper.
        /// </summary>
        public List<EnvironmentInstanceListWrapper> myEnvironmentInstanceList = new List<EnvironmentInstanceListWrapper>();

        public QuadTreeNode(Vector3 aMinPos, Vector3 aMaxPos, int aDepth)
        {
            // The factor is zero, so both loose sizes are zero in X and Z and myLooseBoundingBox
            // equals myBoundingBox. Example: for (0,-100,0)-(100,150,100), the add box becomes
            // (0,-600,0)-(100,650,100).
            Vector3 looseSize = (aMaxPos - aMinPos) * 0.0f;
            looseSize.Y = 0f;

            myBoundingBox = new BoundingBox(aMinPos, aMaxPos);
            myLooseBoundingBox = new BoundingBox(aMinPos - looseSize, aMaxPos + looseSize);
            looseSize.Y = 500;
            myAddLooseBoundingBox = new BoundingBox(aMinPos - looseSize, aMaxPos + looseSize);
            myBoundingSphere = BoundingSphere.CreateFromBoundingBox(myBoundingBox);
            
            // Builds the tree eagerly. Depth 2 gives this node, 4 children and 16 grandchildren;
            // deeper levels only appear later through AddObject.
            if (aDepth > 0)
            {
                Extend(aDepth);
            }
        }

        /// <summary>
        /// Searches this node's environment lists first, then the children depth-first. It stops at
        /// the first list that removes the instance and returns false if no node holds it.
        /// </summary>
        public bool RemoveObject(Instance aInstance)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                if (myEnvironmentInstanceList[i].myInstances.Remove(aInstance) == true)
                {
                    myInstanceCount--;
                    return true;
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    if (myChilds[i].RemoveObject(aInstance))
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Children are tried in order 0 to 3 and only full containment counts. A sphere straddling
        /// a split line stays at this node, as does one that fits no child at all, even if it lies
        /// outside this node.
        /// </summary>
        public void AddObject(Nemesis3D.Enviromental.EnvInstance aInstance)
        {
            
            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    if (myChilds[i].myAddLooseBoundingBox.Contains(aInstance.myInstance.myCurrentSphere) == ContainmentType.Contains)
                    {
                        myChilds[i].AddObject(aInstance);
                        return;
                    }
                }
            }
   
            myInstanceCount++;

            // Records the owning node on the instance, so callers can find where it was filed.
            GetWrapper(aInstance.myEnvID).myInstances.Add(aInstance.myInstance);
            aInstance.myInstance.myNode = this;

            // Only a childless node splits. After the split, later adds are offered to the new
            // children first.
            if (myInstanceCount > ourGrowSize && myChilds == null)
            {
                Extend(1);
            }
        }

        /// <summary>
        /// Child layout: 0 is low X and low Z, 1 is high X and low Z, 2 is low X and high Z, 3 is
        /// high X and high Z. Example: for (0,-100,0)-(100,150,100) the centre is (50,25,50), so
        /// child 1 spans (50,-100,0)-(100,150,50).
        /// </summary>
        private void Extend(int aDepth)
        {
            myChilds = new QuadTreeNode[4];
            Vector3 max = myBoundingBox.Max;
            Vector3 min = myBoundingBox.Min;

            // Only the centre's X and Z are used; every child keeps min.Y and max.Y.
            Vector3 Center = ((max - min) * 0.5f) + min;

            myChilds[0] = new QuadTreeNode(new Vector3(min.X, min.Y, min.Z), new Vector3(Center.X, max.Y, Center.Z), aDepth - 1);
            myChilds[1] = new QuadTreeNode(new Vector3(Center.X, min.Y, min.Z), new Vector3(max.X, max.Y, Center.Z), aDepth - 1);
            myChilds[2] = new QuadTreeNode(new Vector3(min.X, min.Y, Center.Z), new Vector3(Center.X, max.Y, max.Z), aDepth - 1);
            myChilds[3] = new QuadTreeNode(new Vector3(Center.X, min.Y, Center.Z), new Vector3(max.X, max.Y, max.Z), aDepth - 1);
            
            // Moves instances whose sphere fits a child's loose box into that child and leaves the
            // rest here. This tests the unwidened loose box, so it is stricter in Y than
            // AddObject's test.
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    for (int c = 0; c < myChilds.Length; c++)
                    {
                        if (myChilds[c].myLooseBoundingBox.Contains(myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere) == ContainmentType.Contains)
                        {
                            myChilds[c].AddObject(new Nemesis3D.Enviromental.EnvInstance(myEnvironmentInstanceList[i].myInstances[j], myEnvironmentInstanceList[i].myEnviroment));
                            myEnvironmentInstanceList[i].myInstances.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Does no culling: it submits every instance in this node and its whole subtree. It is
        /// used when a bounding volume already fully contains this node.
        /// </summary>
        public void AddToProcessTarget(RenderTargetCollector aRenderProcessTarget)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                // Must come before the instances of this environment so the collector files them
                // under it.
                aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myEnvironmentInstanceList[i].myEnviroment]);
                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    myEnvironmentInstanceList[i].myInstances[j].AddToProcessTarget(aRenderProcessTarget);
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    myChilds[i].AddToProcessTarget(aRenderProcessTarget);
                }
            }
        }

        /// <summary>
        /// Does no culling either. Static instances are submitted for shadows; animated or dynamic
        /// ones are appended to myInstances, with their environment id, for the caller to process.
        /// </summary>
        public void AddToProcessTargetShadows(RenderTargetCollector aRenderProcessTarget, List<Nemesis3D.Enviromental.EnvInstance> myInstances)
        {

            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myEnvironmentInstanceList[i].myEnviroment]);

                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    if (myEnvironmentInstanceList[i].myInstances[j].myHasMeshAniamtion ||
                        myEnvironmentInstanceList[i].myInstances[j].myIsDynamic)
                    {
                        myInstances.Add(new Nemesis3D.Enviromental.EnvInstance(myEnvironmentInstanceList[i].myInstances[j],myEnvironmentInstanceList[i].myEnviroment));
                    }
                    else
                    {
                        myEnvironmentInstanceList[i].myInstances[j].AddToProcessTargetShadows(aRenderProcessTarget);
                    }
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    myChilds[i].AddToProcessTargetShadows(aRenderProcessTarget, myInstances);
                }
            }
        }


        /// <summary>
        /// Any instance not disjoint from the hemisphere is submitted whole. A child fully inside
        /// is submitted without further tests, an intersecting child is walked again, and a
        /// disjoint one is skipped.
        /// </summary>
        public void RenderToProcessTarget(ref Common.BoundingHemiSphere aHemiSphere, RenderTargetCollector aRenderProcessTarget)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myEnvironmentInstanceList[i].myEnviroment]);

                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    if (aHemiSphere.Contains(myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere) != ContainmentType.Disjoint)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].AddToProcessTarget(aRenderProcessTarget);
                    }
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    // Tests the child's loose box, which here equals its plain box.
                    ContainmentType lContaintment = aHemiSphere.Contains(myChilds[i].myLooseBoundingBox);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myChilds[i].AddToProcessTarget(aRenderProcessTarget);
                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myChilds[i].RenderToProcessTarget(ref aHemiSphere, aRenderProcessTarget);
                    }
                }
            }
        }


        /// <summary>
        /// An instance fully inside the frustum is submitted whole. A partly visible one is handed
        /// to its own RenderToProcessTarget together with the fixed-point frustum. Children are
        /// culled with the float frustum against their loose boxes.
        /// </summary>
        public void RenderToProcessTarget(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myEnvironmentInstanceList[i].myEnviroment]);

                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    // Instances are tested by their current sphere; disjoint ones are skipped.
                    ContainmentType lContaintment = aFrustrum.Contains(myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].AddToProcessTarget(aRenderProcessTarget);

                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].RenderToProcessTarget(aRenderProcessTarget, ref aFixedPointFrustrum);
                    }
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    ContainmentType lContaintment = aFrustrum.Contains(ref myChilds[i].myLooseBoundingBox);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myChilds[i].AddToProcessTarget(aRenderProcessTarget);
                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myChilds[i].RenderToProcessTarget(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
                    }
                }
            }
        }


        /// <summary>
        /// Instances are tested with the fixed-point frustum against myFixedBoundingSphere and
        /// routed to the instance's ShadowCasters methods. Both Contains and Intersects recurse
        /// into a child, so only disjoint children are pruned, and each instance in a contained
        /// child is still tested.
        /// </summary>
        public void RenderToProcessTargetNoShadowCasters(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myEnvironmentInstanceList[i].myEnviroment]);

                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    ContainmentType lContaintment = aFixedPointFrustrum.Contains(myEnvironmentInstanceList[i].myInstances[j].myFixedBoundingSphere);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].AddToProcessTargetShadowCasters(aRenderProcessTarget);
                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].RenderToProcessTargetShadowCasters(aRenderProcessTarget, ref aFixedPointFrustrum);
                    }
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    ContainmentType lContaintment = aFrustrum.Contains(ref myChilds[i].myLooseBoundingBox);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myChilds[i].RenderToProcessTargetNoShadowCasters(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myChilds[i].RenderToProcessTargetNoShadowCasters(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
                    }
                }
            }
        }


        /// <summary>
        /// Same routing as RenderToProcessTargetNoShadowCasters but with the instance's OnlyShadows
        /// methods. It never calls SetEnvironment, so the collector keeps whichever environment was
        /// set last.
        /// </summary>
        public void RenderToProcessTargetOnlyShadows(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    ContainmentType lContaintment = aFixedPointFrustrum.Contains(myEnvironmentInstanceList[i].myInstances[j].myFixedBoundingSphere);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].AddToProcessTargetOnlyShadows(aRenderProcessTarget);
                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myEnvironmentInstanceList[i].myInstances[j].RenderToProcessTargetOnlyShadows(aRenderProcessTarget, ref aFixedPointFrustrum);
                    }
                }
            }

            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    ContainmentType lContaintment = aFrustrum.Contains(ref myChilds[i].myLooseBoundingBox);
                    if (lContaintment == ContainmentType.Contains)
                    {
                        myChilds[i].RenderToProcessTargetOnlyShadows(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
                    }
                    else if (lContaintment == ContainmentType.Intersects)
                    {
                        myChilds[i].RenderToProcessTargetOnlyShadows(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
                    }
                }
            }
        }

        /// <summary>
        /// Routing depends only on the view test below. A fully visible static instance is
        /// submitted whole, a partly visible static one goes to its RenderToProcessTargetShadows
        /// with the fixed-point frustum, a visible animated or dynamic one is appended to
        /// myInstances, and a disjoint one is skipped.
        /// </summary>
        public void RenderToProcessTargetShadows(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget, List<Nemesis3D.Enviromental.EnvInstance> myInstances, Matrix aViewMatrix, ref Frustum aViewFrustum)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
            aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myEnvironmentInstanceList[i].myEnviroment]);

                for (int j = 0; j < myEnvironmentInstanceList[i].myInstances.Count; j++)
                {
                    ContainmentType lShadowContaintment = aFixedPointFrustrum.Contains(myEnvironmentInstanceList[i].myInstances[j].myFixedBoundingSphere);
                    ContainmentType lContaintment = aFrustrum.Contains(myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere);

                    // The current sphere is moved by aViewMatrix before the test, so aViewFrustum
                    // must be expressed in the space that matrix maps into.
                    BoundingSphere lSphereInViewSpace = myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere.Transform(aViewMatrix);
                    ContainmentType lViewContaintment = aViewFrustum.Contains(lSphereInViewSpace);

                    if (lViewContaintment == ContainmentType.Contains)
                    {
                        if (myEnvironmentInstanceList[i].myInstances[j].myHasMeshAniamtion ||
                           myEnvironmentInstanceList[i].myInstances[j].myIsDynamic)
                        {
                            myInstances.Add(new Nemesis3D.Enviromental.EnvInstance(myEnvironmentInstanceList[i].myInstances[j], myEnvironmentInstanceList[i].myEnviroment));
                        }
                        else
                        {
                            myEnvironmentInstanceList[i].myInstances[j].AddToProcessTargetShadows(aRenderProcessTarget);
                        }
                    }
                    else if (lViewContaintment == ContainmentType.Intersects)
                    {
                        if (myEnvironmentInstanceList[i].myInstances[j].myHasMeshAniamtion ||
                            myEnvironmentInstanceList[i].myInstances[j].myIsDynamic)
                        {
                            myInstances.Add(new Nemesis3D.Enviromental.EnvInstance(myEnvironmentInstanceList[i].myInstances[j], myEnvironmentInstanceList[i].myEnviroment));
                        }
                        else
                        {
                            myEnvironmentInstanceList[i].myInstances[j].RenderToProcessTargetShadows(aRenderProcessTarget, ref aFixedPointFrustrum);
                        }
                    }
                }
            }

            // Every child is visited without a box test, so the walk covers the whole tree and
            // culls only per instance.
            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    myChilds[i].RenderToProcessTargetShadows(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget, myInstances, aViewMatrix, ref aViewFrustum);
                }
            }
        }

        /// <summary>
        /// Linear search by environment id. On first use it appends a new wrapper, so a node gets
        /// one wrapper per id through this method. Wrappers stay in place even after their list
        /// empties.
        /// </summary>
        public EnvironmentInstanceListWrapper GetWrapper(int aEnviromentId)
        {
            for (int i = 0; i < myEnvironmentInstanceList.Count; i++)
            {
                if (myEnvironmentInstanceList[i].myEnviroment == aEnviromentId)
                {
                    return myEnvironmentInstanceList[i];
                }
            }

            EnvironmentInstanceListWrapper lNewWrapper = new EnvironmentInstanceListWrapper(aEnviromentId);
            myEnvironmentInstanceList.Add(lNewWrapper);
            return lNewWrapper;
        }
    }


    /// <summary>
    /// Owns the root node and forwards every call to it.
    /// </summary>
    public class QuadTree
    {
        private QuadTreeNode myRoot;
        private int myObjectCount;

        public QuadTree(Vector2 aMinPos, Vector2 aMaxPos, int aDepth)
        {
            // The 2D bounds map X to X and Y to Z; the vertical range is fixed at -100 to 150.
            // Example: (0,0)-(512,512) gives a root box of (0,-100,0)-(512,150,512).
            Vector3 min = new Vector3(aMinPos.X, -100, aMinPos.Y);
            Vector3 max = new Vector3(aMaxPos.X, 150, aMaxPos.Y);
            myRoot = new QuadTreeNode(min, max, aDepth);
        }

        /// <summary>
        /// AddObject never rejects an instance, since the root keeps anything no child fits, so the
        /// count always grows by one.
        /// </summary>
        public void AddInstance(Nemesis3D.Enviromental.EnvInstance aInstance)
        {
            myRoot.AddObject(aInstance);
            myObjectCount++;
        }

        /// <summary>
        /// The count drops whether or not the instance was found in the tree.
        /// </summary>
        public void RemoveInstance(Instance aInstance)
        {
            myRoot.RemoveObject(aInstance);
            myObjectCount--;
        }

        public void RenderToProcessTarget(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget)
        {
            myRoot.RenderToProcessTarget(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
        }

        public void RenderToProcessTargetShadows(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget, List<Nemesis3D.Enviromental.EnvInstance> myInstances, Matrix aViewMatrix, ref Frustum aViewFrustum)
        {
            myRoot.RenderToProcessTargetShadows(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget, myInstances, aViewMatrix, ref aViewFrustum);
        }

        public void RenderToProcessTargetNoShadowCasters(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget)
        {
            myRoot.RenderToProcessTargetNoShadowCasters(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
        }

        public void RenderToProcessTargetOnlyShadows(ref Frustum aFrustrum, ref FixedPointFrustrum aFixedPointFrustrum, RenderTargetCollector aRenderProcessTarget)
        {
            myRoot.RenderToProcessTargetOnlyShadows(ref aFrustrum, ref aFixedPointFrustrum, aRenderProcessTarget);
        }

        public void RenderToProcessTarget(ref Common.BoundingHemiSphere aHemiSphere, RenderTargetCollector aRenderProcessTarget)
        {
            myRoot.RenderToProcessTarget(ref aHemiSphere, aRenderProcessTarget);
        }
    }
}
