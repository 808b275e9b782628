/*
 * PlatformArea describes a region as a list of boxes. It answers whether a position lies inside
 * any of them and reports the overall minimum and maximum on each axis. PlatformData stores an
 * area name plus attached objects and triggers, and it forwards these queries to whatever
 * PlatformArea was given to SetArea. A box taller than 1 unit in Y is tested on all three axes,
 * while a flatter one is tested on X and Z only. The dictionary and list classes are plain
 * containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Common
{
    public class PlatformArea
    {
        public List< Box> myAreas = new List<Box>();
        public string myPlatFormAreaID;

        /// <summary>
        /// Inside and the Max functions read only one bound per axis, so they need ordered bounds.
        /// The Min functions check both bounds.
        /// </summary>
        public void CorrectMinMax()
        {
            for(int i = 0; i < myAreas.Count; i++)
            {
                myAreas[i].CorrectMinMax();
            }
        }

        public bool Inside(Vector3 aPosition, Vector3 aMovementDir)
        {

            for (int i = 0; i < myAreas.Count; i++)
            {
                // The Y extent decides the test: a box from 0 to 3 in Y is a volume, and one from
                // 0 to 0.5 is a plane.
                if ( Math.Abs (myAreas[i].MinY - myAreas[i].MaxY) > 1.0f)
                //volume
                {
                    if (myAreas.Count == 1)
                    {
                        // With a single box, axes that the movement does not move along are
                        // snapped to the box minimum, so they cannot fail. Moving (1,0,0) from
                        // (5,10,7) in a box from (0,0,0) to (10,2,10) checks (5,0,0) and returns
                        // true. Vector3 is a value type, so only the local copy changes.
                        if(aMovementDir.Y == 0.0f)
                        {
                            aPosition.Y = myAreas[i].MinY;
                        }
                        if(aMovementDir.X == 0.0f)
                        {
                            aPosition.X = myAreas[i].MinX;
                        }
                        if (aMovementDir.Z == 0.0f)
                        {
                            aPosition.Z = myAreas[i].MinZ;
                        }
                    }
                    if (aPosition.X >= myAreas[i].MinX && aPosition.X <= myAreas[i].MaxX &&
                        aPosition.Z >= myAreas[i].MinZ && aPosition.Z <= myAreas[i].MaxZ &&
                        aPosition.Y >= myAreas[i].MinY && aPosition.Y <= myAreas[i].MaxY)
                    {
                        return true;
                    }
                }
                else
                {
                    //plane
                    if (myAreas.Count == 1)
                    {
                        if (aMovementDir.Y == 0.0f)
                        {
                            aPosition.Y = myAreas[i].MinY;
                        }
                        if (aMovementDir.X == 0.0f)
                        {
                            aPosition.X = myAreas[i].MinX;
                        }
                        if (aMovementDir.Z == 0.0f)
                        {
                            aPosition.Z = myAreas[i].MinZ;
                        }
                    }
                    // A plane ignores Y entirely, so a position far above or below it still counts
                    // as inside.
                    if (aPosition.X >= myAreas[i].MinX && aPosition.X <= myAreas[i].MaxX &&
                        aPosition.Z >= myAreas[i].MinZ && aPosition.Z <= myAreas[i].MaxZ)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Needs at least one box, because the first box seeds the result. Only the MaxX fields are
        /// compared.
        /// </summary>
        public float MaxX()
        {
            float aMaxX = Math.Max(myAreas[0].MaxX, myAreas[0].MaxX);
           
            for (int i = 1; i < myAreas.Count; i++)
            {
                aMaxX = Math.Max(aMaxX, myAreas[i].MaxX);
                aMaxX = Math.Max(aMaxX, myAreas[i].MaxX);
            }
            return aMaxX;
        }
        public float MaxY()
        {
            float aMaxY = Math.Max(myAreas[0].MaxY, myAreas[0].MaxY);
            
           
            for (int i = 1; i < myAreas.Count; i++)
            {
                aMaxY = Math.Max(aMaxY, myAreas[i].MaxY);
                aMaxY = Math.Max(aMaxY, myAreas[i].MaxY);
            }
            return aMaxY;
            
        }
        public float MaxZ()
        {
            float aMaxZ = Math.Max(myAreas[0].MaxZ, myAreas[0].MaxZ);
            
           
            for (int i = 1; i < myAreas.Count; i++)
            {
                aMaxZ = Math.Max(aMaxZ, myAreas[i].MaxZ);
                aMaxZ = Math.Max(aMaxZ, myAreas[i].MaxZ);
            }
            return aMaxZ;
        }

        /// <summary>
        /// Compares both bounds of every box, so an unordered box with MinX 5 and MaxX 2 still
        /// yields 2.
        /// </summary>
        public float MinX()
        {
            float aMinX = Math.Min(myAreas[0].MinX, myAreas[0].MaxX);

            for (int i = 1; i < myAreas.Count; i++)
            {
                aMinX = Math.Min(aMinX, myAreas[i].MinX);
                aMinX = Math.Min(aMinX, myAreas[i].MaxX);
            }
            return aMinX;
        }
        public float MinY()
        {
            float aMinY = Math.Min(myAreas[0].MinY, myAreas[0].MaxY);


            for (int i = 1; i < myAreas.Count; i++)
            {
                aMinY = Math.Min(aMinY, myAreas[i].MinY);
                aMinY = Math.Min(aMinY, myAreas[i].MaxY);
            }
            return aMinY;

        }
        public float MinZ()
        {
            float aMinZ = Math.Min(myAreas[0].MinZ, myAreas[0].MaxZ);


            for (int i = 1; i < myAreas.Count; i++)
            {
                aMinZ = Math.Min(aMinZ, myAreas[i].MinZ);
                aMinZ = Math.Min(aMinZ, myAreas[i].MaxZ);
            }
            return aMinZ;
        }
    }
    public class PlatformAreaDirctionary
    {
        public Dictionary<string, PlatformArea> myPlatforms = new Dictionary<string, PlatformArea>();
    }
    public class PlatformDataList
    {
        public List<PlatformData> myPlatforms = new List<PlatformData>();
    }

    public class PlatformData
    {
        public string myPlatformEventName;
        public string myPlatformID;
        public string myPlatformArea;
        public List<string> myAttachedObjects = new List<string>();
        public List<string> myAttachedTriggers = new List<string>();
        public int myDirection;
        public bool myIsLoopingFlag;
        public bool myIsWarpingFlag;
        //used by tool only

       [ContentSerializerIgnore]
        public PlatformArea myArea;

        /// <summary>
        /// Must be called before Inside or any Min or Max call. myArea is skipped by content
        /// serialization and has no initializer, so it stays null until this is called.
        /// </summary>
        public void SetArea(PlatformArea aArea)
        {
            myArea = aArea;
        }
       

        public bool Inside(Vector3 aPosition, Vector3 aMovement)
        {
            return myArea.Inside(aPosition, aMovement);
        }
        
        public float MinX()
        {
            return myArea.MinX();
        }
        public float MinY()
        {
            return myArea.MinY();
        }
        public float MinZ()
        {
            return myArea.MinZ();
        }
        public float MaxX()
        {
            return myArea.MaxX();
        }
        public float MaxY()
        {
            return myArea.MaxY();
        }
        public float MaxZ()
        {
            return myArea.MaxZ();
        }
    }
  
}
