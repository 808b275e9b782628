namespace Nemesis3D.Spherical_Harmonics
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Our Spherical Harmonics/SEB structure.
    /// </summary>
    internal struct SH
    {
        /// <summary>
        /// Axis doubles as the colour channel index. X, Y and Z are 0, 1 and 2, and they address
        /// the r, g and b columns of values and the per-channel entries of combined.
        /// </summary>
        private enum Axis
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// Holds myOrder * myOrder coefficients, one per basis function. X, Y and Z carry r, g and
        /// b; the packers below never read W.
        /// </summary>
        public Vector4[] myData;
        public int myOrder;
        /// <summary>
        /// The constructor sets this to true. Only the quadratic packing reads it, and it zeroes
        /// the seventh vector so that slot contributes nothing.
        /// </summary>
        public bool IsEmpty;

        /// <summary>
        /// Constructor. Takes in the order of the SH/SEBs
        /// </summary>
        public SH(int aOrder)
        {
            // Order 2 gives 4 coefficients and order 3 gives 9. Only those two orders can be
            // packed.
            myData = new Vector4[aOrder * aOrder];
            for (int i = 0; i < aOrder * aOrder; ++i)
            {
                myData[i] = Vector4.Zero;
            }
            myOrder = aOrder;
            IsEmpty = true;
        }

        /// <summary>
        /// Generates the 7 coefficient matrixes from 9 SEB values.
        /// </summary>
        /// <param name="someCoeffs"></param>
        private void GenerateQuadraticCoeffs(out Vector4[] someCoeffs)
        {
            // We encode our 9 SEB values as 7 4D coefficient matrixes

            someCoeffs = new Vector4[7];

            // First we create a 3x(N*N) matrix of our 9 SEB values
            float[,] values = new float[myData.Length, 3];
            for (int i = 0; i < myOrder * myOrder; ++i)
            {
                values[i, (int)Axis.X] = myData[i].X;
                values[i, (int)Axis.Y] = myData[i].Y;
                values[i, (int)Axis.Z] = myData[i].Z;
            }

            // This will hold our published coefficients
            Vector4[] combined = new Vector4[3];

            // For each chanel we create a matrix to hold the 7 (3)
            // coefficient structures configured for each channel (r, g, b)
            // of our 9 SEB values.
            float cEquationMult = (float)Math.Sqrt(MathHelper.Pi);
            // Worked values, with sqrt(pi) ≈ 1.7725: K1 ≈ 0.2821, K2 ≈ 0.3257, K3 ≈ 0.2731, K4 ≈
            // 0.0788 and K3H ≈ 0.1365.
            float cEquationK1 = 1.0f / (2.0f * cEquationMult);
            float cEquationK2 = (float)Math.Sqrt(3.0f) / (3 * cEquationMult);
            float cEquationK3 = (float)Math.Sqrt(15.0f) / (8 * cEquationMult);
            float cEquationK4 = (float)Math.Sqrt(5.0f) / (16 * cEquationMult);
            float cEquationK3H = 0.5f * cEquationK3;

            // Entries 0 to 2 are r, g and b in turn. Each holds three linear terms in XYZ and the
            // constant term in W. Coefficient 6 is split: −K4 times it goes into this W, and 3·K4
            // times it goes into the Z of entries 3 to 5.
            for (int c = 0; c < 3; ++c)
            {
                combined[c].X = -cEquationK2 * values[3, c];
                combined[c].Y = -cEquationK2 * values[1, c];
                combined[c].Z = cEquationK2 * values[2, c];
                combined[c].W = -cEquationK4 * values[6, c] + cEquationK1 * values[0, c];
            }
            someCoeffs[0] = combined[(int)Axis.X];
            someCoeffs[1] = combined[(int)Axis.Y];
            someCoeffs[2] = combined[(int)Axis.Z];

            for (int c = 0; c < 3; ++c)
            {
                combined[c].X = cEquationK3 * values[4, c];
                combined[c].Y = -cEquationK3 * values[5, c];
                combined[c].Z = 3 * cEquationK4 * values[6, c];
                combined[c].W = -cEquationK3 * values[7, c];
            }

            someCoeffs[3] = combined[(int)Axis.X];
            someCoeffs[4] = combined[(int)Axis.Y];
            someCoeffs[5] = combined[(int)Axis.Z];

            // The last vector is shared by all channels. XYZ hold coefficient 8 for r, g and b,
            // and W is fixed at 1.
            combined[(int)Axis.X].X = cEquationK3H * values[8, (int)Axis.X];
            combined[(int)Axis.X].Y = cEquationK3H * values[8, (int)Axis.Y];
            combined[(int)Axis.X].Z = cEquationK3H * values[8, (int)Axis.Z];
            combined[(int)Axis.X].W = 1;

            // Zeroing also clears the W of 1, so an empty SH packs this slot to all zeros.
            if (IsEmpty)
            {
                combined[(int)Axis.X] = Vector4.Zero;
            }

            someCoeffs[6] = combined[(int)Axis.X];
        }

        /// <summary>
        /// Generates the 3 coefficient matrixes from 4 SEB values.
        /// </summary>
        /// <param name="someCoeffs"></param>
        private void GenerateLinearCoeffs(out Vector4[] someCoeffs)
        {
            // We encode our SEB values as coefficient matrixes

            someCoeffs = new Vector4[3];

            //first, create a 3x(N*N) matrix of our SH values
            float[,] values = new float[myData.Length, 3];
            for (int i = 0; i < myOrder * myOrder; ++i)
            {
                values[i, (int)Axis.X] = myData[i].X;
                values[i, (int)Axis.Y] = myData[i].Y;
                values[i, (int)Axis.Z] = myData[i].Z;
            }

            //for each channel, create a matrix to hold
            //the 3 coefficient structures we need to store
            //the dot product
            Vector4[] combined = new Vector4[3];

            float kEqMult = (float)Math.Sqrt(MathHelper.Pi);
            float kEqK1 = 1 / (2 * kEqMult);
            float kEqK2 = (float)(Math.Sqrt(3) / (3 * kEqMult));
            float kEqK3 = (float)(Math.Sqrt(15) / (8 * kEqMult));
            float kEqK4 = (float)(Math.Sqrt(5) / (16 * kEqMult));

            // Same layout as the first three quadratic entries, but without the coefficient 6 term
            // in W. This gives 3 vectors for the 4 values.
            for (int c = 0; c < 3; ++c)
            {
                combined[c].X = -kEqK2 * values[3, c];
                combined[c].Y = -kEqK2 * values[1, c];
                combined[c].Z = kEqK2 * values[2, c];
                combined[c].W = kEqK1 * values[0, c];
            }

            someCoeffs[0] = combined[(int)Axis.X];
            someCoeffs[1] = combined[(int)Axis.Y];
            someCoeffs[2] = combined[(int)Axis.Z];
        }

        /// <summary>
        /// Generates the coefficient structures for HLSL from order 2 or order 3 harmonics.
        /// </summary>
        /// <param name="someCoeffs"></param>
        public void GenerateCoeffs(out Vector4[] someCoeffs)
        {
            // Any other order throws, including a default-constructed SH, whose myOrder is 0.
            if (myOrder == 3)
            {
                GenerateQuadraticCoeffs(out someCoeffs);
            }
            else if (myOrder == 2)
            {
                GenerateLinearCoeffs(out someCoeffs);
            }
            else
            {
                throw new Exception("Unsupported Order");
            }
        }

        /// <summary>
        /// Copies the 9 SEB values into an unpacked array.
        /// </summary>
        /// <param name="someCoeffs"></param>
        private void GenerateQuadraticCoeffsUnpacked(out Vector3[] someCoeffs)
        {
            // Sized for order 3. The loop fills all 9 entries only because the dispatcher calls
            // this just for myOrder == 3.
            someCoeffs = new Vector3[9];
            for (int c = 0; c < myOrder * myOrder; c++)
            {
                someCoeffs[c] = new Vector3(myData[c].X, myData[c].Y, myData[c].Z);
            }
        }

        /// <summary>
        /// Copies the 4 SEB values into an unpacked array.
        /// </summary>
        /// <param name="someCoeffs"></param>
        private void GenerateLinearCoeffsUnpacked(out Vector3[] someCoeffs)
        {
            someCoeffs = new Vector3[4];
            for (int c = 0; c < myOrder * myOrder; c++)
            {
                someCoeffs[c] = new Vector3(myData[c].X, myData[c].Y, myData[c].Z);
            }
        }

        /// <summary>
        /// Generates the unpacked coefficients for HLSL from order 2 or order 3 harmonics.
        /// </summary>
        /// <param name="someCoeffs"></param>
        public void GenerateCoeffsUnpacked(out Vector3[] someCoeffs)
        {
            // The unpacked output drops W and keeps the raw coefficients: 9 for order 3 and 4 for
            // order 2.
            if (myOrder == 3)
            {
                GenerateQuadraticCoeffsUnpacked(out someCoeffs);
            }
            else if (myOrder == 2)
            {
                GenerateLinearCoeffsUnpacked(out someCoeffs);
            }
            else
            {
                throw new Exception("Unsupported Order");
            }
        }
    }
}
