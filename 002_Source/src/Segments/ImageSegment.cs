/*
 * Zero-length segment at the current frame that stores an image with a rotation and an adding
 * flag. Merge always returns false and Truncate does nothing, so each instance stays as created.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml.Serialization;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class ImageSegment : Segment
    {
        /// <summary>
        /// Holds the texture reference passed in; nothing is loaded here.
        /// </summary>
        public Texture2D myImage;
        /// <summary>
        /// Stored as passed to the constructor.
        /// </summary>
        public bool myIsAddingFlag;
     
        public float myRotation;
        public ImageSegment(Texture2D aImage, float aRotation, bool aIsAdding)
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myImage = aImage;
            myRotation = aRotation;
            myIsAddingFlag = aIsAdding;
        }

        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {

        }

    }
}
