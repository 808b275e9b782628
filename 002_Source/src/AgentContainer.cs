/*
 * Holds a plain list of game objects and answers overlap queries against it. Each Intersects
 * overload scans the list in order and stops at the first object whose own Intersects reports a
 * hit, so when several objects overlap, the one earliest in the list wins. The out overloads also
 * return that object, or null on a miss. RemoveObject keeps the list and the scene in step: it
 * removes the object's render instance only when the list actually held the object.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Nemesis3D;
using Common;
namespace EuphoriaGame
{
    public class AgentContainer : Container
    {
        /// <summary>
        /// Public and changed directly by callers; order matters because every query returns the
        /// first hit in the list.
        /// </summary>
        public List<GameObject> myGameObjects;

        /// <summary>
        /// Only empties the list; unlike RemoveObject, it does not remove any instances from the
        /// scene.
        /// </summary>
        public void Clear()
        {
            myGameObjects.Clear();
        }
        public AgentContainer()
        {
            myGameObjects = new List<GameObject>();
        }

        public void Update(float aElapsedtime)
        {

        }



        public bool Intersects(ref BoundingSphere aBoundingSphere)
        {
            for (int i = 0; i < myGameObjects.Count; i++)
            {
                if (myGameObjects[i].Intersects(ref aBoundingSphere))
                {
                    return true;
                }
            }
            return false;
        }



        public bool Intersects(ref BoundingBox aBoundingBox)
        {
            for (int i = 0; i < myGameObjects.Count; i++)
            {
                if (myGameObjects[i].Intersects(ref aBoundingBox))
                {
                    return true;
                }
            }
            return false;
        }


        public bool Intersects(ref BoundingSphere aBoundingSphere,out GameObject aGameObject)
        {
            for (int i = 0; i < myGameObjects.Count; i++)
            {
                if (myGameObjects[i].Intersects(ref aBoundingSphere))
                {
                    aGameObject = myGameObjects[i];                   
                    return true;
                }
            }
            aGameObject = null;
            return false;
        }



        public bool Intersects(ref BoundingBox aBoundingBox, out GameObject aGameObject)
        {
            for (int i = 0; i < myGameObjects.Count; i++)
            {
                if (myGameObjects[i].Intersects(ref aBoundingBox))
                {
                    aGameObject = myGameObjects[i];
                    return true;
                }
            }
            aGameObject = null;
            return false;
        }

        public bool RemoveObject(ref GameObject aGameObject)
        {
            // List.Remove returns false when the object is absent, so a second call for the same
            // object leaves the scene untouched and returns false.
            if(myGameObjects.Remove(aGameObject))
            {
                Core.Instance.myLogicRenderer.myScene.RemoveInstance(aGameObject.GetInstance());
                return true;
            }
            return false;
        }


    }
}
