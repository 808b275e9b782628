/*
 * Mutable axis-aligned box stored as six separate floats. It is filled from a BoundingBox or field
 * by field, and CorrectMinMax swaps any axis whose minimum exceeds its maximum.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Common
{  
    public class Box
        {
            public float MinX;
            public float MinY;
            public float MinZ;
            public float MaxX;
            public float MaxY;
            public float MaxZ;
            /// <summary>
            /// Works per axis: Min (5,0,0) with Max (1,2,2) becomes Min (1,0,0) with Max (5,2,2).
            /// The range tests in PlatformArea.Inside need this order.
            /// </summary>
            public void CorrectMinMax()
            {
                if(MinX > MaxX)
                {
                    float aX = MinX;
                    MinX = MaxX;
                    MaxX = aX;
                }
                if(MinY > MaxY)
                {
                    float aY = MinY;
                    MinY = MaxY;
                    MaxY = aY;
                }
                if(MinZ > MaxZ)
                {
                    float aZ = MinZ;
                    MinZ = MaxZ;
                    MaxZ = aZ;
                }
            }
            public Box()
            {
            }
            public Box(BoundingBox aBB)
            {
                init(aBB);
            }
            /// <summary>
            /// Copies the corners as given, without reordering them.
            /// </summary>
            public void init(BoundingBox aBB)
            {
                MinX = aBB.Min.X;
                MinY = aBB.Min.Y;
                MinZ = aBB.Min.Z;
                MaxX = aBB.Max.X;
                MaxY = aBB.Max.Y;
                MaxZ = aBB.Max.Z;
            }            
        }
    }
