/*
 * Holds image-based lighting data for regions of space. An EnviromentalBox keeps ambient, world
 * and sky cube maps together with its extents and the centres and half-sizes derived from them,
 * and an Enviroment groups one or two such boxes. Enviroment's intersection tests return true when
 * the given volume touches any of its boxes, and its Dispose releases the cube maps of those
 * boxes. The constructor that takes cube maps builds a single box from an inner and an extended
 * bounding box.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System;

namespace Nemesis3D.Enviromental
{
    public class EnviromentalBox : IDisposable
    {
        public TextureCube myAmbientEnviromentalMap;
        public TextureCube myWorldEnviromentalMap = null;
        public TextureCube mySkyMap;

        /// <summary>
        /// Centre of the extended extents; W holds the length of the half-size vector, which is the
        /// radius of a sphere enclosing that box.
        /// </summary>
        public Vector4 myProjCubeCenter;
        public Vector3 myProjCubeSize;
        /// <summary>
        /// Same packing for the inner extents: extents from (0,0,0) to (2,4,4) give centre (1,2,2),
        /// half-size (1,2,2) and W = 3.
        /// </summary>
        public Vector4 myCubeCenter;
        public Vector3 myCubeSize;

        public BoundingBox myExtents;
        public Vector4[] mySHCoeffs;
        public Vector3[] myUnpackedSHCoeffs;

        /// <summary>
        /// All three maps must be non-null here, since each is disposed before its field is
        /// cleared.
        /// </summary>
        public void Dispose()
        {
            myAmbientEnviromentalMap.Dispose();
            myAmbientEnviromentalMap = null;
            myWorldEnviromentalMap.Dispose();
            myWorldEnviromentalMap = null;
            mySkyMap.Dispose();
            mySkyMap = null;
        }

        public bool Intersects(BoundingSphere aSphere)
        {
            return myExtents.Intersects(aSphere);
        }

        public bool Intersects(BoundingBox aBox)
        {
            return myExtents.Intersects(aBox);
        }


    }
    public class Enviroment : IDisposable
    {
        public EnviromentalBox[] myBoxes;

        /// <summary>
        /// A one-box environment releases box 0; any other length releases boxes 0 and 1, matching
        /// the one- or two-box arrays the constructors build.
        /// </summary>
        public void Dispose()
        {
            if (myBoxes.Length == 1)
            {
                myBoxes[0].Dispose();
                myBoxes[0] = null;
            }
            else
            {
                myBoxes[0].Dispose();
                myBoxes[1].Dispose();
                myBoxes[0] = null;
                myBoxes[1] = null;
            }
        }

        /// <summary>
        /// Returns true as soon as one box's extents touch aBox; with two boxes, the second is
        /// tested only when the first misses.
        /// </summary>
        public bool Intersects(BoundingBox aBox)
        {
            if (myBoxes.Length == 1)
            {
                if (myBoxes[0].Intersects(aBox))
                    return true;
            }
            else
            {
                if (myBoxes[0].Intersects(aBox))
                    return true;
                if (myBoxes[1].Intersects(aBox))
                    return true;
            }
            return false;
        }

        public bool Intersects(BoundingSphere aSphere)
        {
            if (myBoxes.Length == 1)
            {
                if (myBoxes[0].Intersects(aSphere))
                    return true;
            }
            else
            {
                if (myBoxes[0].Intersects(aSphere))
                    return true;
                if (myBoxes[1].Intersects(aSphere))
                    return true;
            }
            return false;
        }

        public Enviroment(EnviromentalBox aFirstBox, EnviromentalBox aSecondBox)
        {
            myBoxes = new EnviromentalBox[2];
            myBoxes[0] = aFirstBox;
            myBoxes[1] = aSecondBox;
        }

        public Enviroment(EnviromentalBox aBox)
        {
            myBoxes = new EnviromentalBox[1];
            myBoxes[0] = aBox;
        }

        /// <summary>
        /// Packs a value from -4 to 4 into a byte: clamp, shift to 0..8, divide by 8, then multiply
        /// by 256. An input of 0 becomes 128, and 1 becomes 160.
        /// </summary>
        byte ToByteCompress(float aFloat)
        {
            float result = System.Math.Max(-4, aFloat);
            result = System.Math.Min(result, 4);
            result = result + 4;
            result = result / 8;
            result = result * 256;
            return (byte)result;
        }

        /// <summary>
        /// Applies exactly the same mapping as ToByteCompress, step for step.
        /// </summary>
        byte ToByteCompress2(float aFloat)
        {
            float result = System.Math.Max(-4, aFloat);
            result = System.Math.Min(result, 4);
            result = result + 4;
            result = result / 8;
            result = result * 256;
            return (byte)result;
        }


        /// <summary>
        /// The inner extents become myExtents, which the intersection tests use, and give
        /// myCubeCenter and myCubeSize; the extended extents give the projection centre and size.
        /// The SH coefficient arrays are left unset.
        /// </summary>
        public Enviroment(TextureCube aAmbientEnviromentalMap, TextureCube aWorldEnviromentalMap, TextureCube aSkyMap, BoundingBox someExtents, BoundingBox someExtendedExtents)
        {
            EnviromentalBox tempEnviromentalBox = new EnviromentalBox();
            tempEnviromentalBox.myAmbientEnviromentalMap = aAmbientEnviromentalMap;

            tempEnviromentalBox.myWorldEnviromentalMap = aWorldEnviromentalMap;
            tempEnviromentalBox.myExtents = someExtents;
            Vector3 offsetVector = (someExtents.Max + someExtents.Min) / 2;
            Vector3 offsetVector2 = (someExtendedExtents.Max + someExtendedExtents.Min) / 2;
            tempEnviromentalBox.myCubeSize = (someExtents.Max - someExtents.Min) / 2;
            tempEnviromentalBox.myCubeCenter = new Vector4(offsetVector.X, offsetVector.Y, offsetVector.Z, tempEnviromentalBox.myCubeSize.Length());
            tempEnviromentalBox.myProjCubeSize = (someExtendedExtents.Max - someExtendedExtents.Min) / 2;
            tempEnviromentalBox.myProjCubeCenter = new Vector4(offsetVector2.X, offsetVector2.Y, offsetVector2.Z, tempEnviromentalBox.myProjCubeSize.Length());

            tempEnviromentalBox.mySkyMap = aSkyMap;

            myBoxes = new EnviromentalBox[1];
            myBoxes[0] = tempEnviromentalBox;
        }
    }
}
