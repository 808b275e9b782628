/*
 * Plain key frame data for a camera: a time stamp, the eye position, the point looked at and an up
 * vector.
 */
using Microsoft.Xna.Framework;

namespace Common.Animation
{
    public class CurvedLookAtKeyFrame
    {
        public double myTimeStamp;
        public Vector3 myPosition;
        public Vector3 myLookAtPosition;
        /// <summary>
        /// Defaults to Vector3.Up, which the parameterless constructor keeps.
        /// </summary>
        public Vector3 myUpVector = Vector3.Up;


        public CurvedLookAtKeyFrame()
        {
            myTimeStamp = 0;
            myPosition = Vector3.Zero;
            myLookAtPosition = Vector3.Zero;
        }
        public CurvedLookAtKeyFrame(double aTimeStamp, Vector3 aPosition, Vector3 aLookAtPosition, Vector3 anUpVector)
        {
            myTimeStamp = aTimeStamp;
            myPosition = aPosition;
            myLookAtPosition = aLookAtPosition;
            myUpVector = anUpVector;
        }
    }

}
