using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    /// <summary>
    /// Loose quadtree cell. A light sits in the deepest node whose loose box fully contains its
    /// bounding sphere.
    /// </summary>
    public class LightQuadTreeNode
    {
        private BoundingBox myAddLooseBoundingBox;
        private LightQuadTreeNode[] myChilds;

        public BoundingBox myBoundingBox;

        public List<LightInstance> myLights = new List<LightInstance>();

        public LightQuadTreeNode(Vector3 aMinPos, Vector3 aMaxPos, int aDepth)
        {
            Vector3 looseSize = Vector3.Zero;
            // The loose box grows 500 units in Y only. Placement is therefore decided almost
            // entirely by the X/Z footprint.
            looseSize.Y = 500;

            myBoundingBox = new BoundingBox(aMinPos, aMaxPos);
            myAddLooseBoundingBox = new BoundingBox(aMinPos - looseSize, aMaxPos + looseSize);

            if (aDepth > 0)
            {
                Extend(aDepth);
            }
        }

        public void AddObject(LightInstance aLightInstance)
        {
            if (myChilds != null)
            {
                for (int i = 0; i < myChilds.Length; i++)
                {
                    // Children are tried in order and the first that fits wins. A sphere spanning
                    // several cells, or lying outside the root, stays in this node.
                    if (myChilds[i].myAddLooseBoundingBox.Contains(aLightInstance.myCurrentSphere) == ContainmentType.Contains)
                    {
                        myChilds[i].AddObject(aLightInstance);
                        return;
                    }
                }
            }

            myLights.Add(aLightInstance);
            aLightInstance.myNode = this;
        }

        public bool RemoveObject(LightInstance aLightInstance)
        {
            // Only this node's list is searched. Callers reach the node through the light's
            // myNode.
            if (myLights.Remove(aLightInstance) == true)
            {
                aLightInstance.myNode = null;
                return true;
            }
            return false;
        }

        private void Extend(int aDepth)
        {
            // Splits X and Z at the centre while keeping the full Y range, giving four children
            // per level. Depth d yields 4^d leaves.
            myChilds = new LightQuadTreeNode[4];
            Vector3 max = myBoundingBox.Max;
            Vector3 min = myBoundingBox.Min;

            Vector3 Center = ((max - min) * 0.5f) + min;

            myChilds[0] = new LightQuadTreeNode(new Vector3(min.X, min.Y, min.Z), new Vector3(Center.X, max.Y, Center.Z), aDepth - 1);
            myChilds[1] = new LightQuadTreeNode(new Vector3(Center.X, min.Y, min.Z), new Vector3(max.X, max.Y, Center.Z), aDepth - 1);
            myChilds[2] = new LightQuadTreeNode(new Vector3(min.X, min.Y, Center.Z), new Vector3(Center.X, max.Y, max.Z), aDepth - 1);
            myChilds[3] = new LightQuadTreeNode(new Vector3(Center.X, min.Y, Center.Z), new Vector3(max.X, max.Y, max.Z), aDepth - 1);
        }
    }


    public class LightQuadTree
    {
        private LightQuadTreeNode myRoot;

        public LightQuadTree(Vector2 aMinPos, Vector2 aMaxPos, int aDepth)
        {
            // The 2D bounds map X to X and Y to Z, with a fixed height range of -100 to 150.
            Vector3 min = new Vector3(aMinPos.X, -100, aMinPos.Y);
            Vector3 max = new Vector3(aMaxPos.X, 150, aMaxPos.Y);
            myRoot = new LightQuadTreeNode(min, max, aDepth);
        }

        public void AddLightInstance(LightInstance aLightInstance)
        {
            myRoot.AddObject(aLightInstance);
        }

        public void RemoveLightInstance(LightInstance aLightInstance)
        {
            if (aLightInstance.myNode != null)
            {
                aLightInstance.myNode.RemoveObject(aLightInstance);
            }
        }
    }
}
