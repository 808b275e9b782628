/*
 * Describes one authored camera key frame: its position, look-at point and up vector, plus the
 * position and rotation speeds that GenerateData blends toward over the segment ending here. The
 * parameterless constructor sets both speeds to 1, both points to zero and the up vector to
 * Vector3.Up.
 */
using Microsoft.Xna.Framework;

namespace Common.Animation
{
    
    public class CurvedLookAtKeyFrameData
    {
        public double mySpeed;
        public double myRotationSpeed;
        public Vector3 myPosition;
        public Vector3 myLookAtPosition;
        public Vector3 myUpVector = Vector3.Up;

        public CurvedLookAtKeyFrameData()
        {
            mySpeed = 1.0;
            myRotationSpeed = 1.0;
            myPosition = Vector3.Zero;
            myLookAtPosition = Vector3.Zero;
        }

        public CurvedLookAtKeyFrameData(double aSpeed, double aRotationSpeed, Vector3 aPosition, Vector3 aLookAtPosition, Vector3 anUpVector)
        {
            mySpeed = aSpeed;
            myRotationSpeed = aRotationSpeed;
            myPosition = aPosition;
            myLookAtPosition = aLookAtPosition;
            myUpVector = anUpVector;
        }
    }
}
