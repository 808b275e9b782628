/*
 * Integer fixed-point helpers with 18 fractional bits (1.0 is 262144), used to store vectors and
 * planes as ints and to take plane distances with integer multiply-adds. Magnitudes must stay
 * below 8192, since 8192·2^18 already reaches 2^31.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    class FixedPoints
    {
        public static int FloatToFixed(float aFloat)
        {
            // Scales by 2^18 and adds 0.5 before truncating; 0.25 gives 65536.5, stored as 65536.
            return ((int)((aFloat) * (1 << 18) + 0.5f));
        }

        public FixedPoints() 
   {}

        /// <summary>
        /// Rounds each operand to 9 fractional bits (adding 256 before the shift) so the product
        /// comes back at 18 bits. Example: 1.0 is 262144, shifts to 512, and 512·512 = 262144 =
        /// 1.0. The low 9 bits of each input are lost.
        /// </summary>
        public static int FixedMul(int aFirstFixed, int aSecondFixed)
        {
            aFirstFixed = (aFirstFixed + (1 << ((18 - 9) - 1))) >> (18 - 9);
            aSecondFixed = (aSecondFixed + (1 << ((18 - 9) - 1))) >> (18 - 9);

            aFirstFixed *= aSecondFixed;
            return aFirstFixed;
        }

        public static int FixedAdd(int aFirstFixed, int aSecondFixed)
        {
            return (aFirstFixed + aSecondFixed);
        }

        public static int FixedSub(int aFirstFixed, int aSecondFixed)
        {
            return (aFirstFixed - aSecondFixed);
        }
    }

    public struct Vector3DFixed
    {
        public int X;
        public int Y;
        public int Z;

        public Vector3DFixed(Vector3 aVector)
        {
            X = FixedPoints.FloatToFixed(aVector.X);
            Y = FixedPoints.FloatToFixed(aVector.Y);
            Z = FixedPoints.FloatToFixed(aVector.Z);
        }
    }
    struct FixedPointPlane
    {
        Vector3 Normal;
        float d;
        public FixedPointPlane(Plane aPlane)
        {
            Normal = aPlane.Normal;
            d = aPlane.D;

            myNormal = new Vector3DFixed(aPlane.Normal);
            D = FixedPoints.FloatToFixed(aPlane.D);

            // Truncating shift to 9 fractional bits, without the rounding FixedMul uses.
            // Multiplied by a position that also has 9 fractional bits, the products land on D's
            // 18-bit scale.
            myPreShiftedNormal.X = myNormal.X >> 9;
            myPreShiftedNormal.Y = myNormal.Y >> 9;
            myPreShiftedNormal.Z = myNormal.Z >> 9;
        }

        Vector3DFixed myNormal;
        Vector3DFixed myPreShiftedNormal;
        int D;

        public int DistFromPlane(Vector3DFixed aPosition)
        {
            return 0;
        }

        public int DistFromPlanePreShifted(Vector3DFixed aPosition)
        {
            return (myPreShiftedNormal.X * aPosition.X + myPreShiftedNormal.Y * aPosition.Y + myPreShiftedNormal.Z * aPosition.Z + D);

        }
    }
}
