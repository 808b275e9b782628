/*
 * Projects a cube map onto a spherical harmonics basis. ProjectCubeMapToSH reads mip level 0 of
 * each face, turns every texel center into a unit direction, weights the texel's color by an
 * approximate solid angle, and adds color times weight times each basis value into the
 * coefficients of an SH. The EvalBasis methods fill those basis values for 4, 9 or 16
 * coefficients, picked through EvalueSHDirection by order. After all faces the sums are scaled so
 * the weights total 4π.
 */
namespace Nemesis3D.Spherical_Harmonics
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Used to store cubemap mipmap data
    /// </summary>
    internal class MipMapData
    {
        /// <summary>
        /// Holds one face's texels row by row, aSize*aSize entries.
        /// </summary>
        public Color[] someData;
    }

    /// <summary>
    /// Used to build harmonics and store data
    /// </summary>
    internal class SHBuilder
    {
        /// <summary>
        /// Evaluates the order 2 basis functions for a direction.
        /// </summary>
        /// <param name="aDir"></param>
        /// <param name="aBuffer"></param>
        private void EvalBasis_1(Vector3 aDir, out float[] aBuffer)
        {
            // Four values: index 0 is constant and 1 to 3 depend on Y, Z and X in that order.
            aBuffer = new float[4];

            aBuffer[0] = 0.2820948f;
            aBuffer[2] = 0.48860252f * (aDir.Z);

            aBuffer[1] = -0.48860252f * (aDir.Y);
            aBuffer[3] = -0.48860252f * (aDir.X);
        }

        /// <summary>
        /// Evaluates the order 3 basis functions for a direction.
        /// </summary>
        /// <param name="aDir"></param>
        /// <param name="aBuffer"></param>
        private void EvalBasis_2(Vector3 aDir, out float[] aBuffer)
        {
            aBuffer = new float[9];

            float z2 = aDir.Z * aDir.Z;

            aBuffer[0] = 0.2820948f;
            aBuffer[2] = 0.48860252f * aDir.Z;
            aBuffer[6] = 0.9461747f * z2 - 0.31539157f;

            // Index 7 is scratch here: it holds the shared Z term until 5 takes it times Y and 7
            // takes it times X, so these three lines must stay in this order.
            aBuffer[07] = -1.0925485f * aDir.Z;
            aBuffer[1] = -0.48860252f * aDir.Y;

            aBuffer[03] = -0.48860252f * aDir.X;
            aBuffer[05] = aBuffer[07] * aDir.Y;
            aBuffer[07] = aBuffer[07] * aDir.X;

            aBuffer[08] = 0.54627424f * (aDir.X * aDir.X - aDir.Y * aDir.Y);
            // X*Y + Y*X equals 2XY; the same sum appears again in EvalBasis_3.
            aBuffer[04] = 0.54627424f * (aDir.X * aDir.Y + aDir.Y * aDir.X);
        }

        /// <summary>
        /// Evaluates the order 4 basis functions for a direction.
        /// </summary>
        /// <param name="aDir"></param>
        /// <param name="aBuffer"></param>
        private void EvalBasis_3(Vector3 aDir, out float[] aBuffer)
        {
            // Sixteen values in band order: 0, then 1 to 3, 4 to 8 and 9 to 15, with the first
            // nine matching EvalBasis_2.
            aBuffer = new float[16];

            float z2 = aDir.Z * aDir.Z;

            aBuffer[0] = 0.2820948f;
            aBuffer[2] = 0.48860252f * aDir.Z;
            aBuffer[6] = 0.9461747f * z2 - 0.31539157f;
            aBuffer[12] = aDir.Z * (1.8658817f * z2 - 1.119529f);

            aBuffer[1] = -0.48860252f * aDir.Y;
            aBuffer[3] = -0.48860252f * aDir.X;
            aBuffer[5] = -1.0925485f * aDir.Z * aDir.Y;
            aBuffer[7] = -1.0925485f * aDir.Z * aDir.X;
            aBuffer[11] = (-2.285229f * z2 + 0.4570458f) * aDir.Y;
            aBuffer[13] = (-2.285229f * z2 + 0.4570458f) * aDir.X;

            aBuffer[4] = 0.54627424f * (aDir.X * aDir.Y + aDir.Y * aDir.X);
            aBuffer[8] = 0.54627424f * (aDir.X * aDir.X - aDir.Y * aDir.Y);
            aBuffer[10] = 1.4453057f * aDir.Z * (aDir.X * aDir.Y + aDir.Y * aDir.X);
            aBuffer[14] = 1.4453057f * aDir.Z * (aDir.X * aDir.X - aDir.Y * aDir.Y);

            aBuffer[9] = -0.5900436f * (aDir.X * (aDir.X * aDir.Y + aDir.Y * aDir.X) + aDir.Y * (aDir.X * aDir.X - aDir.Y * aDir.Y));
            aBuffer[15] = -0.5900436f * (aDir.X * (aDir.X * aDir.X - aDir.Y * aDir.Y) - aDir.Y * (aDir.X * aDir.Y + aDir.Y * aDir.X));
        }

        /// <summary>
        /// Simplified methodology for calling our order based EvalBasis function
        /// </summary>
        /// <param name="aOrder"></param>
        /// <param name="dir"></param>
        /// <param name="aBuffer"></param>
        private void EvalueSHDirection(int aOrder, Vector3 dir, out float[] aBuffer)
        {
            // Orders 2, 3 and 4 give 4, 9 and 16 values; any other order gets a single zero, so
            // order 1 yields all-zero coefficients, and callers must keep aOrder between 1 and 4
            // because their loop reads aOrder*aOrder entries.
            switch (aOrder)
            {
                case 2:
                    EvalBasis_1(dir, out aBuffer);
                    break;

                case 3:
                    EvalBasis_2(dir, out aBuffer);
                    break;

                case 4:
                    EvalBasis_3(dir, out aBuffer);
                    break;

                default:
                    aBuffer = new float[1];
                    break;
            }
        }

        /// <summary>
        /// Converts a TextureCube to an SEB structure
        /// </summary>
        public SH ProjectCubeMapToSH(TextureCube aCubeMap, int aSize, int aOrder)
        {
            /*
             * Loops each cubemap face and iterates each pixel. Each pixel is converted to global space and then evaluated
             * using EvalBasis. The result is stored in an N Sized SEB container - the number of elements required to store
             * our vector data
             */

            SH returnValue = new SH(aOrder);

            // offset is half a texel in the -1 to 1 face range, start_uv is the first texel center
            // and derivative the spacing between centers. For aSize 4: offset 0.25, start -0.75,
            // spacing 0.5, giving centers -0.75, -0.25, 0.25, 0.75; for aSize 1 the single center
            // is 0.
            float offset = 1.0f / (float)aSize;
            float start_uv = -1.0f + offset;
            float derivative = aSize > 1 ? 2.0f * (1.0f - offset) / ((float)aSize - 1.0f) : 0.0f;

            // Sum of all texel weights over the six faces, used for the final normalization.
            float invPixelArea = 0;

            for (int step = 0; step < 6; ++step)
            {
                CubeMapFace face = (Microsoft.Xna.Framework.Graphics.CubeMapFace)step;
                MipMapData buffer = new MipMapData();
                buffer.someData = new Color[aSize * aSize];
                // aSize must equal the face width at mip 0, since exactly aSize*aSize texels are
                // read.
                aCubeMap.GetData<Color>(face, 0, null, buffer.someData, 0, buffer.someData.Length);

                for (int v = 0; v < aSize; ++v)
                {
                    float normalizedV = v * derivative + start_uv;

                    for (int u = 0; u < aSize; ++u)
                    {
                        float normalizedU = u * derivative + start_uv;

                        Vector4 value = buffer.someData[v * aSize + u].ToVector4();

                        //Modify Value here
                        if (buffer.someData[v * aSize + u].A != 42)
                        {
                            value = value * 6 * value.W;
                        }

                        Vector3 vector = Vector3.Zero;

                        // Each case places the texel center on the matching face of the cube from
                        // -1 to 1, using the same 2u+1 times offset center as above.
                        switch (face)
                        {
                            case CubeMapFace.PositiveX:
                                vector = new Vector3((1.0f) - (((2.0f) * u + 1.0f) * offset), ((1.0f) - (((2.0f) * v + 1.0f) * offset)), (1.0f));
                                break;
                            case CubeMapFace.NegativeX:
                                vector = new Vector3(((-1.0f) + (((2.0f) * u + 1.0f) * offset)), ((1.0f) - (((2.0f) * v + 1.0f) * offset)), ((-1.0f)));
                                break;
                            case CubeMapFace.PositiveY:
                                vector = new Vector3(((-1.0f) + (((2.0f) * v + 1.0f) * offset)), ((1.0f)), ((-1.0f) + (((2.0f) * u + 1.0f) * offset)));
                                break;
                            case CubeMapFace.NegativeY:
                                vector = new Vector3((1.0f) - (((2.0f) * v + 1.0f) * offset), ((-1.0f)), ((-1.0f) + (((2.0f) * u + 1.0f) * offset)));
                                break;
                            case CubeMapFace.PositiveZ:
                                vector = new Vector3(((1.0f)), ((1.0f) - (((2.0f) * v + 1.0f) * offset)), ((-1.0f) + (((2.0f) * u + 1.0f) * offset)));
                                break;
                            case CubeMapFace.NegativeZ:
                                vector = new Vector3(((-1.0f)), ((1.0f) - (((2.0f) * v + 1.0f) * offset)), ((1.0f) - (((2.0f) * u + 1.0f) * offset)));
                                break;
                        }

                        // X and Z are swapped before normalizing, so the basis sees the reordered
                        // direction.
                        vector = new Vector3(vector.Z, vector.Y, vector.X);
                        vector = Vector3.Normalize(vector);

                        // Weight is 4 / (1+u²+v²)^1.5; the center texel of a face gets 4 and
                        // texels toward the corners get less, since they cover a smaller solid
                        // angle.
                        float squaredDistance = (1.0f + normalizedV * normalizedV + normalizedU * normalizedU);
                        float newArea = (float)((4.0 / (Math.Sqrt(squaredDistance) * squaredDistance)));

                        invPixelArea += newArea;

                        float[] basis;
                        EvalueSHDirection(aOrder, vector, out basis);

                        // Each color channel adds basis times weight times channel value; alpha
                        // isn't accumulated.
                        for (int i = 0; i < aOrder * aOrder; ++i)
                        {
                            returnValue.myData[i].X += basis[i] * newArea * value.X;
                            returnValue.myData[i].Y += basis[i] * newArea * value.Y;
                            returnValue.myData[i].Z += basis[i] * newArea * value.Z;
                        }
                    }
                }
            }

            // Rescales so the weights sum to 4π; for example, if the total weight were 8π, every
            // coefficient would be halved.
            float factor = 4.0f * (float)Math.PI / invPixelArea;

            for (int i = 0; i < aOrder * aOrder; ++i)
            {
                returnValue.myData[i].X *= factor;
                returnValue.myData[i].Y *= factor;
                returnValue.myData[i].Z *= factor;
            }
            // Marks the result as filled so SH code that checks IsEmpty treats it as real data.
            returnValue.IsEmpty = false;

            return returnValue;
        }
    }
}
