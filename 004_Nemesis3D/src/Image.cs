/*
 * Bundles a byte buffer with its height and width, storing all three exactly as the constructor
 * receives them.
 */
using System;

namespace Nemesis3D
{
    public class Image
    {
        public int myHeight{get;set;}
        public int myWidth {get;set;}
        public Byte[] myData {get;set;}

        public Image(int aHeight, int aWidth, Byte[] someData)
        {
            myWidth = aWidth;
            myHeight = aHeight;
            myData = someData;
        }
    }
}
