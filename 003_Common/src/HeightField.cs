/*
 * Turns a heightmap texture into a regular grid of terrain heights and answers height and
 * surface-normal queries at world positions. The constructor decodes each pixel into a height,
 * sets the world bounds from the origin and tile size, then calls BuildNormals, which fills the
 * triangle normals that GetYAndNormal later reads. Each grid cell is split along the diagonal from
 * its lowest X/Z corner to the opposite corner, giving two triangles. Both query methods choose a
 * triangle by comparing the fractional X and Z offsets inside the cell.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Common
{
    public class HeightField
    {
        /// <summary>
        /// Row-major heights, one per texture pixel, at index = row (Z) * width + column (X).
        /// </summary>
        public float[] myHeightData;
        public Vector3[] myVertexNormalData;
        /// <summary>
        /// Two unit face normals per cell, stored at (row * cell columns + column) * 2. The even
        /// slot is the triangle with corners (0,0),(1,0),(1,1) and the odd slot the one with
        /// (0,0),(0,1),(1,1).
        /// </summary>
        Vector3[] myTriangleNormalData;

        public Vector3 myMinPos;
        public Vector3 myMaxPos;

        /// <summary>
        /// Field bounds inset by 10 units in X and Z, with Y left at the origin's Y.
        /// </summary>
        public Vector3 myMinPlayerPos;
        public Vector3 myMaxPlayerPos;

        Vector3 myMiddlePos;
        /// <summary>
        /// Grid size in vertices (texture pixels). myTriangleDimensions is one less on each axis,
        /// which is the count of cells.
        /// </summary>
        Point myDimensions;
        Point myTriangleDimensions;

        public float myTileSize;
        float myInvTileSize;

        public HeightField(HeightFieldInitStruct aInitStruct)
        {
            Texture2D heightTexture = Root.Instance.myContentManager.Load<Texture2D>(aInitStruct.myFileName);

            Color[] startHeights = new Color[heightTexture.Width * heightTexture.Height];
            heightTexture.GetData(startHeights);

            myDimensions = new Point(heightTexture.Width, heightTexture.Height);
            myTriangleDimensions = new Point(heightTexture.Width - 1, heightTexture.Height - 1);

            myHeightData = new float[heightTexture.Width * heightTexture.Height];
            myTileSize = aInitStruct.myTilesize;
            myInvTileSize = 1 / myTileSize;

            for (int i = 0; i < heightTexture.Width * heightTexture.Height; i++)
            {
                // Red is the high byte and green the low byte, giving 0 to just under 256 before
                // scaling. For example, R=2 and G=128 give (512+128)/256 = 2.5, which is then
                // multiplied by myYScale.
                myHeightData[i] = (startHeights[i].R * 256 + startHeights[i].G) / 256.0f * aInitStruct.myYScale;
            }

            myMinPos = aInitStruct.myOriginPosition;
            // The far corner spans (width-1) by (height-1) tiles. The added Y is 0, so both
            // corners share the origin's height.
            myMaxPos = myMinPos + new Vector3(aInitStruct.myTilesize * (heightTexture.Width - 1), 0.0f, aInitStruct.myTilesize * (heightTexture.Height - 1));
            myMiddlePos = (myMaxPos - myMinPos) / 2.0f + myMinPos;

            myMinPlayerPos = myMinPos + new Vector3(10.0f, 0.0f, 10.0f);
            myMaxPlayerPos = myMaxPos - new Vector3(10.0f, 0.0f, 10.0f);

            BuildNormals();
        }

        void BuildNormals()
        {
            myVertexNormalData = new Vector3[myDimensions.X * myDimensions.Y];
            myTriangleNormalData = new Vector3[myTriangleDimensions.X * myTriangleDimensions.Y * 2];
            for (int i = 0; i < myVertexNormalData.Length; i++)
            {
                myVertexNormalData[i] = Vector3.Zero;
            }
            for (int i = 0; i < myTriangleDimensions.Y; i++)
            {
                for (int j = 0; j < myTriangleDimensions.X; j++)
                {
                    // index is the cell's corner vertex with the lowest X and Z. Adding 1 steps in
                    // X, and adding myDimensions.X steps one row in Z.
                    int index = i * myDimensions.X + j;
                    int triIndex = (i * myTriangleDimensions.X + j) * 2;

                    // The edges run from that corner to (1,0) and (1,1). Negating the cross
                    // product gives a Y component of +tileSize², so the normal points up.
                    myTriangleNormalData[triIndex] = -Vector3.Cross(
                        new Vector3(myTileSize, myHeightData[index + 1] - myHeightData[index], 0.0f),
                        new Vector3(myTileSize, myHeightData[index + 1 + myDimensions.X] - myHeightData[index], myTileSize));

                    myTriangleNormalData[triIndex].Normalize();

                    // Each vertex sums the unit normals of every triangle touching it, so after
                    // the final pass its normal is their unweighted average direction. On flat
                    // ground every vertex normal ends as (0,1,0).
                    myVertexNormalData[index] += myTriangleNormalData[triIndex];
                    myVertexNormalData[index + 1] += myTriangleNormalData[triIndex];
                    myVertexNormalData[index + 1 + myDimensions.X] += myTriangleNormalData[triIndex];

                    // The edges run to (1,1) and (0,1), and the negated cross product again has Y
                    // = +tileSize².
                    myTriangleNormalData[triIndex + 1] = -Vector3.Cross(
                        new Vector3(myTileSize, myHeightData[index + 1 + myDimensions.X] - myHeightData[index], myTileSize),
                        new Vector3(0.0f, myHeightData[index + myDimensions.X] - myHeightData[index], myTileSize));

                    myTriangleNormalData[triIndex + 1].Normalize();

                    myVertexNormalData[index] += myTriangleNormalData[triIndex + 1];
                    myVertexNormalData[index + myDimensions.X] += myTriangleNormalData[triIndex + 1];
                    myVertexNormalData[index + 1 + myDimensions.X] += myTriangleNormalData[triIndex + 1];
                }
            }

            for (int i = 0; i < myVertexNormalData.Length; i++)
            {
                myVertexNormalData[i].Normalize();
            }
        }

        /// <summary>
        /// Only X and Z of aPosition are used, and the result is the height value without the
        /// origin's Y added. There is no clamping, so callers must keep the position within the
        /// field's X/Z bounds.
        /// </summary>
        public float GetYAtPosition(Vector3 aPosition)
        {
            Vector3 localPosition = (aPosition - myMinPos) / myTileSize;
            Point basePoistion;
            basePoistion.X = (int)localPosition.X;
            // The cast truncates, so the integer part picks the cell and the remainder below is
            // the 0 to 1 offset inside it.
            basePoistion.Y = (int)localPosition.Z;
            localPosition.X = localPosition.X - basePoistion.X;
            localPosition.Z = localPosition.Z - basePoistion.Y;
            float firstY;
            float secondY;

            int basePlusOne = basePoistion.Y * myDimensions.X ;
            int basePlusTwo = (basePoistion.Y + 1) * myDimensions.X;
            
            // Ties on the diagonal, where Z equals X, go to the else branch. Example: fractions
            // X=0.25 and Z=0.75 take this branch. With heights 0 at (0,0), 4 at (0,1) and 8 at
            // (1,1), firstY = 3 along the X=0 edge and secondY = 6 along the diagonal, so the
            // result is 3 + (6-3)*0.25 = 3.75.
            if (localPosition.Z > localPosition.X)
            {
                firstY = (myHeightData[basePoistion.X + basePlusTwo] - myHeightData[basePoistion.X + basePlusOne]) * localPosition.Z + myHeightData[basePoistion.X + basePlusOne];
                secondY = (myHeightData[basePoistion.X + 1 + basePlusTwo] - myHeightData[basePoistion.X + basePlusOne]) * localPosition.Z + myHeightData[basePoistion.X + basePlusOne];
            }
            else
            {
                // Here firstY follows the diagonal and secondY the X=1 edge, both at the Z
                // fraction.
                firstY = (myHeightData[basePoistion.X + 1 + basePlusTwo] - myHeightData[basePoistion.X + basePlusOne]) * localPosition.Z + myHeightData[basePoistion.X + basePlusOne];
                secondY = (myHeightData[basePoistion.X + 1 + basePlusTwo] - myHeightData[basePoistion.X + 1 + basePlusOne]) * localPosition.Z + myHeightData[basePoistion.X + 1 + basePlusOne];
            }

            float Y = (secondY - firstY) * localPosition.X + firstY;
            return Y;
        }

        /// <summary>
        /// Computes the same height as GetYAtPosition with the indexes written inline. aNormal
        /// receives the flat face normal of the chosen triangle, not a blend of vertex normals, and
        /// triangle indexes use the cell row width myTriangleDimensions.X to match BuildNormals.
        /// </summary>
        public float GetYAndNormal(Vector3 aPosition , ref Vector3 aNormal)
        {
            Vector3 localPosition = (aPosition - myMinPos) / myTileSize;
            Point basePoistion;
            basePoistion.X = (int)localPosition.X;
            basePoistion.Y = (int)localPosition.Z;
            localPosition.X = localPosition.X - basePoistion.X;
            localPosition.Z = localPosition.Z - basePoistion.Y;
            float firstY;
            float secondY;

            if (localPosition.Z > localPosition.X)
            {
                firstY = (myHeightData[basePoistion.X + (basePoistion.Y + 1) * myDimensions.X] - myHeightData[basePoistion.X + basePoistion.Y * myDimensions.X]) * localPosition.Z + myHeightData[basePoistion.X + basePoistion.Y * myDimensions.X];
                secondY = (myHeightData[basePoistion.X + 1 + (basePoistion.Y + 1) * myDimensions.X] - myHeightData[basePoistion.X + basePoistion.Y * myDimensions.X]) * localPosition.Z + myHeightData[basePoistion.X + basePoistion.Y * myDimensions.X];
                // A Z fraction above the X fraction means the (0,0),(0,1),(1,1) triangle, which is
                // stored in the odd slot.
                aNormal = myTriangleNormalData[(basePoistion.X + basePoistion.Y * myTriangleDimensions.X) * 2 + 1];
            }
            else
            {
                firstY = (myHeightData[basePoistion.X + 1 + (basePoistion.Y + 1) * myDimensions.X] - myHeightData[basePoistion.X + basePoistion.Y * myDimensions.X]) * localPosition.Z + myHeightData[basePoistion.X + basePoistion.Y * myDimensions.X];
                secondY = (myHeightData[basePoistion.X + 1 + (basePoistion.Y + 1) * myDimensions.X] - myHeightData[basePoistion.X + 1 + basePoistion.Y * myDimensions.X]) * localPosition.Z + myHeightData[basePoistion.X + 1 + basePoistion.Y * myDimensions.X];
                aNormal = myTriangleNormalData[(basePoistion.X + basePoistion.Y * myTriangleDimensions.X) * 2];
            }

            float Y = (secondY - firstY) * localPosition.X + firstY;
            return Y;
        }
    }
}
