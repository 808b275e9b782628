/*
 * Keeps the game's object lists and lasers, and drives their per-frame work. Lasers are updated,
 * drawn and tested for hits as one group. Dynamic objects are kept as a set that ResolveDynamic
 * resolves and then empties, so AddDynamic has to be called again before each resolve. Animated
 * objects stay registered until they stop animating. Each resolved dynamic object and each
 * animated object also has its bounds passed to the logic renderer's shadow intersection. The
 * Intersects overloads scan only myGameObjects and stop at the first hit.
 */
using System.Collections.Generic;
using EuphoriaGame.Effects;
using Microsoft.Xna.Framework;

namespace EuphoriaGame
{
    /// <summary>
    /// Each list can hold the same object; only myGameObjects is searched by Intersects and
    /// RemoveObject.
    /// </summary>
    public class GameObjectContainer : Container
    {
        public List<GameObject> myGameObjectsWithMarkers = new List<GameObject>();
        public List<GameObject> myDynamicGameObjects = new List<GameObject>();
        public List<Laser> myLasers = new List<Laser>();
        public List<GameObject> myAnimatedGameObjects = new List<GameObject>();
        public List<GameObject> myGameObjects;

        public GameObjectContainer()
        {
            myGameObjects = new List<GameObject>();
        }

        /// <summary>
        /// Empties every list but leaves the list objects in place, so references held elsewhere
        /// stay valid and become empty.
        /// </summary>
        public void Clear()
        {
            myGameObjects.Clear();
            myDynamicGameObjects.Clear();
            myAnimatedGameObjects.Clear();
            myGameObjectsWithMarkers.Clear();
            myLasers.Clear();
        }

        /// <summary>
        /// True at the first laser that touches the sphere; an empty laser list gives false.
        /// </summary>
        public bool CollidesWithLaser(BoundingSphere aSphere)
        {
            for (int i = 0; i < myLasers.Count; i++)
            {
                if(myLasers[i].Intersects(aSphere))
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// The repulsion vector comes from the first laser that reports a hit; when no laser hits,
        /// it is set to Vector3.Zero so callers can read it either way.
        /// </summary>
        public bool CollidesWithLaser(BoundingBox aBox, out Vector3 aRepulsionVector)
        {
            for (int i = 0; i < myLasers.Count; i++)
            {
                if (myLasers[i].Intersects(aBox, out aRepulsionVector))
                    return true;
            }
            aRepulsionVector = Vector3.Zero;
            return false;
        }

        public void AddLaser(Laser aLaser)
        {
            myLasers.Add(aLaser);
        }

        public void Update(float aElapsedFrame)
        {
            for(int i = 0; i < myLasers.Count; i++)
                myLasers[i].Update(aElapsedFrame);
        }

        public void OutputForRender()
        {
            for (int i = 0; i < myLasers.Count; i++)
                myLasers[i].OutputForRender();
        }

        /// <summary>
        /// The Contains check makes repeat calls within a frame harmless, so an object is resolved
        /// at most once per ResolveDynamic call.
        /// </summary>
        public void AddDynamic(GameObject aObject)
        {
            if (!myDynamicGameObjects.Contains(aObject))
                myDynamicGameObjects.Add(aObject);
        }

        public void AddAnimated(GameObject aObject)
        {
            if (!myAnimatedGameObjects.Contains(aObject))
                myAnimatedGameObjects.Add(aObject);
        }

        /// <summary>
        /// Runs from the end backwards so that RemoveAt(i) does not shift an object that has not
        /// been visited yet into the current index.
        /// </summary>
        public void UpdateAnimated()
        {
            for (int i = myAnimatedGameObjects.Count - 1 ; i >= 0; i--)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.IntersectShadows(myAnimatedGameObjects[i].GetBoundingBox(),
                                                                  myAnimatedGameObjects[i].GetInstance());
                // An object leaves the list once it stops animating, but its shadow is still
                // updated this one last time.
                if (!myAnimatedGameObjects[i].IsAnimated())
                    myAnimatedGameObjects.RemoveAt(i);
            }
        }

    /// <summary>
    /// Dynamic objects are resolved and their shadows refreshed, and then the set is emptied; after
    /// that every object in myGameObjects is resolved as well.
    /// </summary>
    public void ResolveDynamic(float aElapsedTime)
        {
            for (int i = 0; i < myDynamicGameObjects.Count; i++)
            {
                myDynamicGameObjects[i].Resolve(aElapsedTime);
                Nemesis3D.Core.Instance.myLogicRenderer.IntersectShadows(myDynamicGameObjects[i].GetBoundingBox(),
                                                                  myDynamicGameObjects[i].GetInstance());
            }
            myDynamicGameObjects.Clear();

            for (int i = 0; i < myGameObjects.Count; i++)
            {
                myGameObjects[i].Resolve(aElapsedTime);
            }
        }

        /// <summary>
        /// Covers the dynamic set as it is before ResolveDynamic empties it, and then every object
        /// in myGameObjects.
        /// </summary>
        public void ResolveDynamicInputs(int aElapsedFrame)
        {
            for (int i = 0; i < myDynamicGameObjects.Count; i++)
            {
                myDynamicGameObjects[i].ResolveInputs(aElapsedFrame);
            }

            for (int i = 0; i < myGameObjects.Count; i++)
            {
                myGameObjects[i].ResolveInputs(aElapsedFrame);
            }
        }


    public bool Intersects(ref BoundingSphere aBoundingSphere)
        {
            for (int index = 0; index < myGameObjects.Count; index++)
            {
                GameObject tgameObject = myGameObjects[index];
                if (tgameObject.Intersects(ref aBoundingSphere))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Intersects(ref BoundingBox aBoundingBox)
        {
            for (int index = 0; index < myGameObjects.Count; index++)
            {
                GameObject tgameObject = myGameObjects[index];
                if (tgameObject.Intersects(ref aBoundingBox))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives back the first intersecting object in list order, or null with false when none
        /// intersects.
        /// </summary>
        public bool Intersects(ref BoundingSphere aBoundingSphere, out GameObject aGameObject)
        {
            for (int i = 0; i < myGameObjects.Count; i++)
            {
                GameObject tgameObject = myGameObjects[i];
                if (tgameObject.Intersects(ref aBoundingSphere))
                {
                    aGameObject = tgameObject;
                    return true;
                }
            }
            aGameObject = null;
            return false;
        }

        public bool Intersects(ref BoundingBox aBoundingBox, out GameObject aGameObject)
        {
            for (int index = 0; index < myGameObjects.Count; index++)
            {
                GameObject tgameObject = myGameObjects[index];
                if (tgameObject.Intersects(ref aBoundingBox))
                {
                    aGameObject = tgameObject;
                    return true;
                }
            }

            aGameObject = null;
            return false;
        }

        /// <summary>
        /// Removes the object's scene instance only when the object was actually in myGameObjects;
        /// the other lists are not changed.
        /// </summary>
        public bool RemoveObject(ref GameObject aGameObject)
        {
            if (myGameObjects.Remove(aGameObject))
            {

                Nemesis3D.Core.Instance.myLogicRenderer.myScene.RemoveInstance(aGameObject.GetInstance());
                return true;
            }

            return false;
        }
    }
}
