/*
 * Bakes scene lighting into two kinds of output: a 3D grid of spherical-harmonic probes, and, for
 * each environment box, a small ambient cube map plus a mip-chained reflection cube map.
 * GenerateProbes is the entry point. It creates the render-target pools held in the fields, flags
 * grid cells with DetectProbes, renders six 90-degree faces at each flagged cell through RenderSH,
 * and packs seven coefficient vectors per probe into seven Texture3D layers. It then calls
 * RenderCubeMap for every environment, repeating the whole cycle once per bounce. Cube faces are
 * filtered as 3x3 crosses: GenerateTargetForScaling lays them out, CorrectScaleTarget blends the
 * seams and CutoutMiddlePart crops the centre back out before RGBM encoding. The other methods
 * depend on fields that GenerateProbes creates at its start and releases at its end.
 */
using System;
namespace Nemesis3D.Enviromental
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Graphics.PackedVector;
    using Nemesis3D.Spherical_Harmonics;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    internal class CubeMapBuilder
    {
        /// <summary>
        /// Created in GenerateProbes. GenerateCubeMap3 sets its roughness parameter before running
        /// the named Phong blur passes through it, and GenerateAmbientCubeMap binds a depth cross
        /// as its secondary source before the depth-aware 17x17 blurs.
        /// </summary>
        private CubeMapBlurerHelper myBuilder;
        /// <summary>
        /// Each SH probe's six faces are RGBM-encoded into this cube before projection. Its face
        /// size is half the bake size, which matches the width / 2 that GenerateAmbientCubeMapForSH
        /// passes to ProjectCubeMapToSH.
        /// </summary>
        private RenderTargetCube mySHCube;
        private RenderTarget2D[] SHCubeTargets;
        /// <summary>
        /// Holds one 3x3 cross per mip level, where index m is 3 * (256 &gt;&gt; m) pixels wide:
        /// 768 at level 0, down to 3 at level 8. bounceTargets2 is a same-sized partner used for
        /// ping-pong in separable blurs.
        /// </summary>
        private RenderTarget2D[] bounceTargets;
        private RenderTarget2D[] bounceTargets2;
        /// <summary>
        /// clipTargets[m] receives the centre face cropped out of bounceTargets[m] and is 256
        /// &gt;&gt; m wide, the size of mip m of a 256 cube.
        /// </summary>
        private RenderTarget2D[] clipTargets;
        /// <summary>
        /// clipBounceTargets[face, m] holds the blurred and halved face for level m, which becomes
        /// that face's input when the crosses for level m are built. Writes only ever go to index m
        /// + 1, so the level-0 column is allocated but holds nothing; level 0 reads the rendered
        /// faces instead.
        /// </summary>
        private RenderTarget2D[,] clipBounceTargets;
        /// <summary>
        /// Colour-format copies of clipTargets. UpdateCube RGBM-encodes into them and reads the
        /// bytes back before writing a cube mip.
        /// </summary>
        private RenderTarget2D[] clipRGB10Targets;
        /// <summary>
        /// A 32-pixel target that receives the centre crop of the ambient cross before it is
        /// encoded into a face of the ambient cube.
        /// </summary>
        private RenderTarget2D myClipTarget;
        private RenderTarget2D myCubeClipTarget;
        /// <summary>
        /// The supersample chain, in which each entry is twice the size of the one before it. With
        /// a factor of 4 it holds two targets, 512 and 1024. Final-pass faces are rendered into the
        /// last entry and halved twice to reach 256.
        /// </summary>
        private RenderTarget2D[] mySuperSampleTargets;
        private SpriteBatch batch;
        /// <summary>
        /// A 768-pixel cross of colour faces (3 x 256). myCubeDepthScaleTarget is the matching
        /// cross of depth faces, cleared to white where no face lands.
        /// </summary>
        private RenderTarget2D myCubeScaleTarget;
        private RenderTarget2D myCubeDepthScaleTarget;
        /// <summary>
        /// Per-face depth crosses and full-resolution colour crosses, built once per cube at the
        /// start of GenerateCubeMap3. Every Phong blur level reads the full-resolution colour cross
        /// for its face, not the previous level's output.
        /// </summary>
        private RenderTarget2D[] myCubeDepthScaleTargets;
        private RenderTarget2D[] myCubeTopLevelScaleTargets;
        /// <summary>
        /// The depth cross halved to 384 pixels. GenerateAmbientCubeMap binds it as the secondary
        /// source of its depth-aware blurs.
        /// </summary>
        private RenderTarget2D myCubeDepthScaleTargetBounce;
        private SHBuilder mySHBuilder;
        private int count;
        private int counter;
        private int ambcount;
        private int cubeCount;
        /// <summary>
        /// False for every bounce except the last one. When it is true, RenderCubeMap re-renders
        /// all six faces, supersampled if mySuperSampleFactor exceeds 1, before building the
        /// reflection map.
        /// </summary>
        private bool isFinal;
        /// <summary>
        /// GenerateProbes adds one cube per environment, in environment order. RenderCubeMap
        /// indexes these lists with aEnvIndex and assigns the result to that environment's box.
        /// </summary>
        private List<RenderTargetCube> myCubeTargets = new List<RenderTargetCube>();
        private List<RenderTargetCube> myAmbCubeTargets = new List<RenderTargetCube>();
        /// <summary>
        /// Taken as a power of two. Its base-2 log sets how many supersample targets exist, and
        /// GenerateProbes sizes the renderer's targets to 256 times the final doubling. Example: 4
        /// gives two targets (512 and 1024) and a 1024 renderer. With 1, final faces render
        /// directly at 256.
        /// </summary>
        private int mySuperSampleFactor = 4;
        /// <summary>
        /// Face size for the SH probe renders. GenerateProbes overwrites it with aBakeSize before
        /// allocating anything that depends on it.
        /// </summary>
        private int mySHCubeSize = 0x40;

        /// <summary>
        /// Builds a 3x3 cross in aTarget, with face aFace in the centre and its four neighbours
        /// around it, each rotated by a quarter or half turn so that shared edges touch. With w the
        /// width of someBufferTargets[0], aTarget must be at least 3w square. The four corner cells
        /// are never drawn and keep aColor: black for colour crosses, white for depth. The centre
        /// is always the buffer whose index equals the face's enum value (PositiveX 0, NegativeX 1,
        /// PositiveY 2, NegativeY 3, PositiveZ 4, NegativeZ 5).
        /// </summary>
        private void GenerateTargetForScaling(RenderTarget2D aTarget, RenderTarget2D[] someBufferTargets, int aFace, Microsoft.Xna.Framework.Color aColor)
        {
            Core.Instance.myDevice.SetRenderTarget(aTarget);
            Core.Instance.myDevice.Clear(ClearOptions.Target, aColor, 1f, 0);
            CubeMapFace face = (CubeMapFace)aFace;
            this.batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
            // These five rectangles are the unrotated cells: centre (w, w), top (w, 0), bottom (w,
            // 2w), left (0, w) and right (2w, w).
            Rectangle destinationRectangle = new Rectangle(someBufferTargets[0].Width, someBufferTargets[0].Width, someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle2 = new Rectangle(someBufferTargets[0].Width, 0, someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle3 = new Rectangle(someBufferTargets[0].Width, someBufferTargets[0].Width * 2, someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle4 = new Rectangle(0, someBufferTargets[0].Width, someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle5 = new Rectangle(someBufferTargets[0].Width * 2, someBufferTargets[0].Width, someBufferTargets[0].Width, someBufferTargets[0].Width);
            // Rotated sprites turn about origin, the middle of a face; all faces share one size,
            // so reading it from buffer 2 works for any face. Rectangles 6-9 are the top, bottom,
            // left and right cells shifted by half a face so the pivot lands at each cell's
            // centre. Example: with w = 256, origin is (128, 128) and rectangle6 is placed at
            // (384, 128), covering x 256-512 and y 0-256.
            Vector2 origin = new Vector2((float)(someBufferTargets[2].Width / 2), (float)(someBufferTargets[2].Height / 2));
            Rectangle rectangle6 = new Rectangle(someBufferTargets[0].Width + ((int)origin.X), (int)origin.Y, someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle7 = new Rectangle(someBufferTargets[0].Width + ((int)origin.X), (someBufferTargets[0].Width * 2) + ((int)origin.Y), someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle8 = new Rectangle((int)origin.X, someBufferTargets[0].Width + ((int)origin.Y), someBufferTargets[0].Width, someBufferTargets[0].Width);
            Rectangle rectangle9 = new Rectangle((someBufferTargets[0].Width * 2) + ((int)origin.X), someBufferTargets[0].Width + ((int)origin.Y), someBufferTargets[0].Width, someBufferTargets[0].Width);
            switch (face)
            {
                case CubeMapFace.NegativeX:
                    this.batch.Draw(someBufferTargets[1], destinationRectangle, Microsoft.Xna.Framework.Color.White);
                    // -1.5707964 is a quarter turn one way, 1.5707964 a quarter turn the other,
                    // and 3.1415927 a half turn. The angle per neighbour has to match the view
                    // orientations set in RenderCubeMap and RenderSH, or the seams will not meet.
                    this.batch.Draw(someBufferTargets[2], rectangle6, null, Microsoft.Xna.Framework.Color.White, -1.5707964f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[3], rectangle7, null, Microsoft.Xna.Framework.Color.White, 1.5707964f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[4], rectangle5, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[5], rectangle4, Microsoft.Xna.Framework.Color.White);
                    break;

                case CubeMapFace.PositiveY:
                    this.batch.Draw(someBufferTargets[2], destinationRectangle, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[5], rectangle6, null, Microsoft.Xna.Framework.Color.White, 3.1415927f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[4], rectangle3, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[0], rectangle9, null, Microsoft.Xna.Framework.Color.White, -1.5707964f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[1], rectangle8, null, Microsoft.Xna.Framework.Color.White, 1.5707964f, origin, SpriteEffects.None, 0f);
                    break;

                case CubeMapFace.NegativeZ:
                    this.batch.Draw(someBufferTargets[5], destinationRectangle, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[2], rectangle6, null, Microsoft.Xna.Framework.Color.White, 3.1415927f, origin, SpriteEffects.None, 0f);
                    // -3.1415927 and 3.1415927 give the same half turn.
                    this.batch.Draw(someBufferTargets[3], rectangle7, null, Microsoft.Xna.Framework.Color.White, -3.1415927f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[1], rectangle5, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[0], rectangle4, Microsoft.Xna.Framework.Color.White);
                    break;

                case CubeMapFace.PositiveX:
                    this.batch.Draw(someBufferTargets[0], destinationRectangle, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[2], rectangle6, null, Microsoft.Xna.Framework.Color.White, 1.5707964f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[3], rectangle7, null, Microsoft.Xna.Framework.Color.White, -1.5707964f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[5], rectangle5, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[4], rectangle4, Microsoft.Xna.Framework.Color.White);
                    break;

                case CubeMapFace.NegativeY:
                    this.batch.Draw(someBufferTargets[3], destinationRectangle, Microsoft.Xna.Framework.Color.White);
                    // For NegativeY and PositiveZ the top neighbour lines up without rotation, so
                    // it uses the unshifted rectangle2 with no origin.
                    this.batch.Draw(someBufferTargets[4], rectangle2, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[5], rectangle7, null, Microsoft.Xna.Framework.Color.White, 3.1415927f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[0], rectangle9, null, Microsoft.Xna.Framework.Color.White, 1.5707964f, origin, SpriteEffects.None, 0f);
                    this.batch.Draw(someBufferTargets[1], rectangle8, null, Microsoft.Xna.Framework.Color.White, -1.5707964f, origin, SpriteEffects.None, 0f);
                    break;

                case CubeMapFace.PositiveZ:
                    this.batch.Draw(someBufferTargets[4], destinationRectangle, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[2], rectangle2, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[3], rectangle3, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[0], rectangle5, Microsoft.Xna.Framework.Color.White);
                    this.batch.Draw(someBufferTargets[1], rectangle4, Microsoft.Xna.Framework.Color.White);
                    break;
            }
            this.batch.End();
        }

        /// <summary>
        /// Builds a single-level cube: for each face it makes the colour and depth crosses, crops
        /// the centre cubeSize square starting at (cubeSize, cubeSize) into myCubeClipTarget, then
        /// RGBM-encodes that crop into the face. cubeSize must equal the face width of
        /// someBufferTargets, or the crop misses the centre cell.
        /// </summary>
        private void GenerateCubeMap(RenderTargetCube aCube, RenderTarget2D[] someBufferTargets, RenderTarget2D[] someDepthTargets, int cubeSize, bool aToDisc)
        {
            for (int i = 0; i < 6; i++)
            {
                CubeMapFace cubeMapFace = (CubeMapFace)i;
                GenerateTargetForScaling(this.myCubeScaleTarget, someBufferTargets, i, Microsoft.Xna.Framework.Color.Black);
                GenerateTargetForScaling(this.myCubeDepthScaleTarget, someDepthTargets, i, Microsoft.Xna.Framework.Color.White);
                Core.Instance.myDevice.SetRenderTarget(this.myCubeClipTarget);
                Core.Instance.myDevice.BlendState = BlendState.Opaque;
                Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.Black, 1f, 0);
                this.batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
                this.batch.Draw(this.myCubeScaleTarget, new Rectangle(0, 0, cubeSize, cubeSize), new Rectangle?(new Rectangle(cubeSize, cubeSize, cubeSize, cubeSize)), Microsoft.Xna.Framework.Color.White);
                this.batch.End();
                Core.Instance.myDevice.BlendState = BlendState.Opaque;
                // The two-argument Process takes no destination and draws into whatever target is
                // bound. The cube face is therefore bound and cleared just before it, and this
                // order must not change.
                Core.Instance.myDevice.SetRenderTarget(aCube, cubeMapFace);
                Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.White, 1f, 0);
                Core.Instance.myRenderer.myPostProcess.Process(this.myCubeClipTarget, "RGBMEncodeTech", false);
            }
        }

        /// <summary>
        /// Blends the four seams around the centre face of a 3n-wide cross on the CPU. All pixels
        /// are read as HalfVector4, edited and written back. Pixel (x, y) lives at x + y * 3n, so
        /// the target must be square with a width divisible by 3, and its format must match
        /// HalfVector4. Each loop step i in [n, 2n) fixes one row of the left and right seams and
        /// one column of the top and bottom seams. Pixels near the centre's corners are touched by
        /// both kinds of seam, so the result depends on this interleaved order.
        /// </summary>
        public void CorrectScaleTarget(RenderTarget2D aTarget)
        {
            int num = aTarget.Width / 3;
            HalfVector4[] source = new HalfVector4[(num * 3) * (num * 3)];
            aTarget.GetData<HalfVector4>(source);
            for (int i = num; i < (num * 2); i++)
            {
                // Left seam, row i: column n - 1 (the last of the left neighbour) and column n
                // (the first of the centre) both take their average. The average is then blended
                // outwards on both sides: 66% one pixel away, 34% two away and 17% three away.
                // Each ring runs only when n exceeds 2, 4 or 8 respectively. Example: with an
                // average of 1.0 and a pixel at n + 1 of 0.0, that pixel becomes 0.66.
                Vector4 vector = (source[num + (i * (num * 3))].ToVector4() + source[(num - 1) + (i * (num * 3))].ToVector4()) / 2f;
                HalfVector4 vector2 = new HalfVector4(vector);
                source[num + (i * (num * 3))] = vector2;
                source[(num - 1) + (i * (num * 3))] = vector2;
                // For the 3-wide last level (n = 1) none of the rings run, and only the seam pair
                // itself is averaged. At n = 4 only the first ring runs.
                if (num > 2)
                {
                    source[(num + 1) + (i * (num * 3))] = new HalfVector4((vector * 0.66f) + (source[(num + 1) + (i * (num * 3))].ToVector4() * 0.34f));
                    source[(num - 2) + (i * (num * 3))] = new HalfVector4((vector * 0.66f) + (source[(num - 2) + (i * (num * 3))].ToVector4() * 0.34f));
                }
                if (num > 4)
                {
                    source[(num + 2) + (i * (num * 3))] = new HalfVector4((vector * 0.34f) + (source[(num + 2) + (i * (num * 3))].ToVector4() * 0.66f));
                    source[(num - 3) + (i * (num * 3))] = new HalfVector4((vector * 0.34f) + (source[(num - 3) + (i * (num * 3))].ToVector4() * 0.66f));
                }
                if (num > 8)
                {
                    source[(num + 3) + (i * (num * 3))] = new HalfVector4((vector * 0.17f) + (source[(num + 3) + (i * (num * 3))].ToVector4() * 0.83f));
                    source[(num - 4) + (i * (num * 3))] = new HalfVector4((vector * 0.17f) + (source[(num - 4) + (i * (num * 3))].ToVector4() * 0.83f));
                }
                // Right seam, row i: column 2n - 1 (the last of the centre) and column 2n (the
                // first of the right neighbour), using the same falloff rings.
                vector = (source[(num * 2) + (i * (num * 3))].ToVector4() + source[((num * 2) - 1) + (i * (num * 3))].ToVector4()) / 2f;
                vector2 = new HalfVector4(vector);
                source[(num * 2) + (i * (num * 3))] = vector2;
                source[((num * 2) - 1) + (i * (num * 3))] = vector2;
                if (num > 2)
                {
                    source[((num * 2) + 1) + (i * (num * 3))] = new HalfVector4((vector * 0.66f) + (source[((num * 2) + 1) + (i * (num * 3))].ToVector4() * 0.34f));
                    source[((num * 2) - 2) + (i * (num * 3))] = new HalfVector4((vector * 0.66f) + (source[((num * 2) - 2) + (i * (num * 3))].ToVector4() * 0.34f));
                }
                if (num > 4)
                {
                    source[((num * 2) + 2) + (i * (num * 3))] = new HalfVector4((vector * 0.34f) + (source[((num * 2) + 2) + (i * (num * 3))].ToVector4() * 0.66f));
                    source[((num * 2) - 3) + (i * (num * 3))] = new HalfVector4((vector * 0.34f) + (source[((num * 2) - 3) + (i * (num * 3))].ToVector4() * 0.66f));
                }
                if (num > 8)
                {
                    source[((num * 2) + 3) + (i * (num * 3))] = new HalfVector4((vector * 0.17f) + (source[((num * 2) + 3) + (i * (num * 3))].ToVector4() * 0.83f));
                    source[((num * 2) - 4) + (i * (num * 3))] = new HalfVector4((vector * 0.17f) + (source[((num * 2) - 4) + (i * (num * 3))].ToVector4() * 0.83f));
                }
                // Top seam, column i: rows n - 1 and n. The row offset is multiplied by the 3n
                // stride instead of being added to the column.
                vector = (source[i + (num * (num * 3))].ToVector4() + source[(i + ((num - 1) * (num * 3)))].ToVector4()) / 2f;
                vector2 = new HalfVector4(vector);
                source[i + (num * (num * 3))] = vector2;
                source[i + ((num - 1) * (num * 3))] = vector2;
                if (num > 2)
                {
                    source[(i + ((num + 1) * (num * 3)))] = new HalfVector4((vector * 0.66f) + (source[(i + ((num + 1) * (num * 3)))].ToVector4() * 0.34f));
                    source[(i + ((num - 2) * (num * 3)))] = new HalfVector4((vector * 0.66f) + (source[(i + ((num - 2) * (num * 3)))].ToVector4() * 0.34f));
                }
                if (num > 4)
                {
                    source[(i + ((num + 2) * (num * 3)))] = new HalfVector4((vector * 0.34f) + (source[(i + ((num + 2) * (num * 3)))].ToVector4() * 0.66f));
                    source[(i + ((num - 3) * (num * 3)))] = new HalfVector4((vector * 0.34f) + (source[(i + ((num - 3) * (num * 3)))].ToVector4() * 0.66f));
                }
                if (num > 8)
                {
                    source[(i + ((num + 3) * (num * 3)))] = new HalfVector4((vector * 0.17f) + (source[(i + ((num + 3) * (num * 3)))].ToVector4() * 0.83f));
                    source[(i + ((num - 4) * (num * 3)))] = new HalfVector4((vector * 0.17f) + (source[(i + ((num - 4) * (num * 3)))].ToVector4() * 0.83f));
                }
                // Bottom seam, column i: rows 2n - 1 and 2n, again using the same falloff rings.
                vector = (source[i + ((num * 2) * (num * 3))].ToVector4() + source[i + (((num * 2) - 1) * (num * 3))].ToVector4()) / 2f;
                vector2 = new HalfVector4(vector);
                source[i + ((num * 2) * (num * 3))] = vector2;
                source[i + (((num * 2) - 1) * (num * 3))] = vector2;
                if (num > 2)
                {
                    source[(i + (((num * 2) + 1) * (num * 3)))] = new HalfVector4((vector * 0.66f) + (source[(i + (((num * 2) + 1) * (num * 3)))].ToVector4() * 0.34f));
                    source[(i + (((num * 2) - 2) * (num * 3)))] = new HalfVector4((vector * 0.66f) + (source[(i + (((num * 2) - 2) * (num * 3)))].ToVector4() * 0.34f));
                }
                if (num > 4)
                {
                    source[(i + (((num * 2) + 2) * (num * 3)))] = new HalfVector4((vector * 0.34f) + (source[(i + (((num * 2) + 2) * (num * 3)))].ToVector4() * 0.66f));
                    source[(i + (((num * 2) - 3) * (num * 3)))] = new HalfVector4((vector * 0.34f) + (source[(i + (((num * 2) - 3) * (num * 3)))].ToVector4() * 0.66f));
                }
                if (num > 8)
                {
                    source[(i + (((num * 2) + 3) * (num * 3)))] = new HalfVector4((vector * 0.17f) + (source[(i + (((num * 2) + 3) * (num * 3)))].ToVector4() * 0.83f));
                    source[(i + (((num * 2) - 4) * (num * 3)))] = new HalfVector4((vector * 0.17f) + (source[(i + (((num * 2) - 4) * (num * 3)))].ToVector4() * 0.83f));
                }
            }
            // SetData can only write the target while it is not bound to the device, which is why
            // GenerateCubeMap3 unbinds everything before calling this method.
            aTarget.SetData<HalfVector4>(source);
            source = null;
        }

        /// <summary>
        /// Copies the centre third of aSource, 1:1 with point sampling, into the top-left corner of
        /// aTarget, which is cleared to black first. Example: a 768 cross yields its (256, 256) to
        /// (512, 512) cell as a 256 image. Any part of aTarget larger than that stays black.
        /// </summary>
        public void CutoutMiddlePart(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            int width = aSource.Width / 3;
            Core.Instance.myDevice.SetRenderTarget(aTarget);
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.Black, 1f, 0);
            this.batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
            this.batch.Draw(aSource, new Rectangle(0, 0, width, width), new Rectangle?(new Rectangle(width, width, width, width)), Microsoft.Xna.Framework.Color.White);
            this.batch.End();
        }

        /// <summary>
        /// Writes aSource into mip aMipLevel of one face of aCube. It RGBM-encodes into the colour
        /// target for that level, reads the bytes back, and calls SetData on the cube face.
        /// </summary>
        public void UpdateCube(RenderTargetCube aCube, int aFace, int aMipLevel, RenderTarget2D aSource)
        {
            Core.Instance.myDevice.SetRenderTarget(this.clipRGB10Targets[aMipLevel]);
            Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.Black, 1f, 0);
            Core.Instance.myRenderer.myPostProcess.Process(aSource, "RGBMEncodeTech", false);
            // XNA does not allow GetData on a render target that is still set, so the device is
            // unbound before reading.
            Core.Instance.myDevice.SetRenderTarget(null);
            CubeMapFace face = (CubeMapFace)aFace;
            MipMapData data = new MipMapData();
            // The array is sized from aSource, so clipRGB10Targets[aMipLevel] and the cube's mip
            // aMipLevel must both match aSource's width. For a 256 cube, mip m is 256 >> m wide,
            // which matches clipTargets[m].
            data.someData = new Microsoft.Xna.Framework.Color[aSource.Width * aSource.Width];
            this.clipRGB10Targets[aMipLevel].GetData<Microsoft.Xna.Framework.Color>(data.someData);
            aCube.SetData<Microsoft.Xna.Framework.Color>(face, aMipLevel, null, data.someData, 0, data.someData.Length);
        }

        /// <summary>
        /// A mip-chain variant that uses a depth-aware 9x9 Gaussian. At level k the
        /// vertical/horizontal pair runs k * k + 1 times (1, 2, 5, 10, ...) on that level's own
        /// cross, then the cross is halved into level k + 1. num = log2(cubeSize) + 1, so a 256
        /// cube gets 9 levels, from 256 down to 1.
        /// </summary>
        private void GenerateCubeMap2(RenderTargetCube aCube, RenderTarget2D[] someBufferTargets, RenderTarget2D[] someDepthTargets, int cubeSize, bool aToDisc)
        {
            int num = ((int)Math.Log((double)cubeSize, 2.0)) + 1;
            RenderTarget2D[] targetArray = new RenderTarget2D[6];
            RenderTarget2D[] targetArray2 = new RenderTarget2D[6];
            for (int i = 0; i < 6; i++)
            {
                targetArray[i] = someBufferTargets[i];
            }
            for (int j = 0; j < 6; j++)
            {
                targetArray2[j] = someBufferTargets[j];
            }
            for (int k = 0; k < num; k++)
            {
                for (int m = 0; m < 6; m++)
                {
                    this.GenerateTargetForScaling(this.bounceTargets[k], targetArray2, m, Microsoft.Xna.Framework.Color.Black);
                    this.GenerateTargetForScaling(this.myCubeDepthScaleTarget, someDepthTargets, m, Microsoft.Xna.Framework.Color.White);
                    this.CorrectScaleTarget(this.bounceTargets[k]);
                    this.CutoutMiddlePart(this.clipTargets[k], this.bounceTargets[k]);
                    this.UpdateCube(aCube, m, k, this.clipTargets[k]);
                    // The last level (1 pixel) has no smaller level to feed, so the blur and
                    // downsample are skipped there.
                    if (k < (num - 1))
                    {
                        for (int n = 0; n <= (k * k); n++)
                        {
                            this.myBuilder.Process(this.bounceTargets2[k], this.bounceTargets[k], "PostProcessBlur9x9VerticalPointGaussianDepth");
                            this.myBuilder.Process(this.bounceTargets[k], this.bounceTargets2[k], "PostProcessBlur9x9HorizontalPointGaussianDepth");
                        }
                        Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets[k + 1], this.bounceTargets[k], "PostProcessDownSample2x2Point", false);
                        this.CutoutMiddlePart(this.clipBounceTargets[m, k + 1], this.bounceTargets[k + 1]);
                    }
                }
                // Level k + 1 inputs are swapped in only after all six faces of level k are done,
                // because each face's cross needs its neighbours from the same level.
                if (k < (num - 1))
                {
                    for (int num6 = 0; num6 < 6; num6++)
                    {
                        targetArray2[num6] = this.clipBounceTargets[num6, k + 1];
                    }
                }
            }
            cubeCount++;
            first = false;
        }

        /// <summary>
        /// Builds the reflection cube's mip chain with increasing blur. For each level m and each
        /// face, it builds the cross of that level, fixes the seams, crops the centre and uploads
        /// it as mip m. For all but the last level, it then runs a separable Phong blur on the
        /// full-resolution cross, using the kernel and roughness chosen for m. The blur result is
        /// halved into level m + 1 and cropped into clipBounceTargets, which becomes the input for
        /// the next level.
        /// </summary>
        private void GenerateCubeMap3(RenderTargetCube aCube, RenderTarget2D[] someBufferTargets, RenderTarget2D[] someDepthTargets, int cubeSize, bool aToDisc)
        {
            // Both arrays are indexed by level m. With a 256 cube, m runs from 0 to 7 (nine
            // levels, the last of which is not blurred), so the eight names cover the chain
            // exactly.
            string[] strArray = new string[] {
                "PhongBlurVer16", "PhongBlurVer28", "PhongBlurVer48", "PhongBlurVer76", "PhongBlurVer128", "PhongBlurVer190", "PhongBlurVer245", "PhongBlurVer256"
             };
            string[] strArray2 = new string[] {
                "PhongBlurHor16", "PhongBlurHor28", "PhongBlurHor48", "PhongBlurHor76", "PhongBlurHor128", "PhongBlurHor190", "PhongBlurHor245", "PhongBlurHor256"
             };
            int num = ((int)Math.Log((double)cubeSize, 2.0)) + 1;
            RenderTarget2D[] targetArray = new RenderTarget2D[6];
            RenderTarget2D[] targetArray2 = new RenderTarget2D[6];
            for (int i = 0; i < 6; i++)
            {
                targetArray[i] = someBufferTargets[i];
            }
            for (int j = 0; j < 6; j++)
            {
                targetArray2[j] = someBufferTargets[j];
            }
            // The depth crosses and the full-resolution colour crosses do not change between
            // levels, so they are built once before the level loop.
            for (int k = 0; k < 6; k++)
            {
                this.GenerateTargetForScaling(this.myCubeDepthScaleTargets[k], someDepthTargets, k, Microsoft.Xna.Framework.Color.White);
                this.GenerateTargetForScaling(this.myCubeTopLevelScaleTargets[k], targetArray, k, Microsoft.Xna.Framework.Color.Black);
            }
            for (int m = 0; m < num; m++)
            {
                for (int n = 0; n < 6; n++)
                {
                    this.GenerateTargetForScaling(this.bounceTargets[m], targetArray2, n, Microsoft.Xna.Framework.Color.Black);
                    // Points the shared depth-cross field at face n's depth cross.
                    this.myCubeDepthScaleTarget = this.myCubeDepthScaleTargets[n];
                    // Unbinds the device so that CorrectScaleTarget can call GetData and SetData
                    // on bounceTargets[m].
                    Core.Instance.myDevice.SetRenderTarget(null);
                    this.CorrectScaleTarget(this.bounceTargets[m]);
                    this.CutoutMiddlePart(this.clipTargets[m], this.bounceTargets[m]);
                    this.UpdateCube(aCube, n, m, this.clipTargets[m]);
                    if (m < (num - 1))
                    {
                        // The exponent is 0.9375 - (m + 0.5) / 8. For m = 0 it is 0.875, giving
                        // 4096^0.875 ≈ 1448; m = 3 gives 0.5 and 64; m = 7 gives 0 and 1. The
                        // value drops from about 1448 at the sharpest level to 1 at the blurriest.
                        this.myBuilder.myRoughness.SetValue((float)Math.Pow(4096.0, (double)(1f - (((float)(m + 0.5)) / 8f) - 0.0625f)));
                        if (m < 3)
                        {
                            Thread.Sleep(2);
                        }
                        // The horizontal pass reads face n's 768 cross and writes
                        // bounceTargets2[m], which is 3 * (256 >> m) wide. The vertical pass
                        // writes back into bounceTargets[m], overwriting the cross that was just
                        // uploaded as mip m. The result is then halved into level m + 1.
                        this.myBuilder.Process(this.bounceTargets2[m], this.myCubeTopLevelScaleTargets[n], strArray2[m]);
                        Thread.Sleep(1);
                        this.myBuilder.Process(this.bounceTargets[m], this.bounceTargets2[m], strArray[m]);
                        Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets[m + 1], this.bounceTargets[m], "PostProcessDownSample2x2Point", false);
                        this.CutoutMiddlePart(this.clipBounceTargets[n, m + 1], this.bounceTargets[m + 1]);
                    }
                }
                if (m < (num - 1))
                {
                    for (int num5 = 0; num5 < 6; num5++)
                    {
                        targetArray2[num5] = this.clipBounceTargets[num5, m + 1];
                    }
                }
            }
            cubeCount += 1;
            first = false;
        }

        /// <summary>
        /// Runs aTarget through "RenderPointSRGB" into a temporary HdrBlendable target of the same
        /// size, saves that as a PNG at path aName (FileMode.Create replaces an existing file), and
        /// disposes the temporary target.
        /// </summary>
        private void WriteTextureToDisc(string aName, RenderTarget2D aTarget)
        {
            RenderTarget2D target = new RenderTarget2D(Core.Instance.myDevice, aTarget.Width, aTarget.Height, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
            Core.Instance.myDevice.SetRenderTarget(target);
            Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.Gray, 1f, 0);
            Core.Instance.myRenderer.myPostProcess.Process(target, aTarget, "RenderPointSRGB", false);
            FileStream stream = new FileStream(aName, FileMode.Create);
            // The target is unbound before SaveAsPng reads its pixels.
            Core.Instance.myDevice.SetRenderTarget(null);
            target.SaveAsPng(stream, aTarget.Width, aTarget.Height);
            stream.Close();
            target.Dispose();
            target = null;
        }

        /// <summary>
        /// Builds one small ambient cube. For each face, the 768 colour cross is halved twice,
        /// blurred once with a 5x5 Gaussian and twice with a depth-aware 17x17 Gaussian, then
        /// halved further until its centre cell is aAmbCubesize. That centre is cropped and
        /// RGBM-encoded into the face. aCubeSize must equal the face width of someBufferTargets,
        /// and aAmbCubesize must equal aCubeSize / 2^k with k of at least 2. Otherwise the loop
        /// condition never matches and index runs off the end of bounceTargets.
        /// </summary>
        private void GenerateAmbientCubeMap(RenderTargetCube aCube, RenderTarget2D[] someBufferTargets, RenderTarget2D[] someDepthTargets, int aCubeSize, int aAmbCubesize, bool tiDisc)
        {
            for (int i = 0; i < 6; i++)
            {
                CubeMapFace cubeMapFace = (CubeMapFace)i;
                this.GenerateTargetForScaling(this.myCubeScaleTarget, someBufferTargets, i, Microsoft.Xna.Framework.Color.Black);
                this.GenerateTargetForScaling(this.myCubeDepthScaleTarget, someDepthTargets, i, Microsoft.Xna.Framework.Color.White);
                int num2 = aCubeSize / 2;
                int index = 1;
                // Level 1 is 3 * 128 = 384 pixels, half of the 768 cross. num2 tracks the centre
                // cell's size at each level.
                Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets[index], this.myCubeScaleTarget, "PostProcessDownSample2x2Point", false);
                index = 2;
                num2 = aCubeSize / 4;
                Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets[index], this.bounceTargets[index - 1], "PostProcessDownSample2x2Point", false);
                // The depth cross is halved from 768 to 384 and then bound as the secondary source
                // that the depth-aware passes read.
                Core.Instance.myRenderer.myPostProcess.Process(this.myCubeDepthScaleTargetBounce, this.myCubeDepthScaleTarget, "PostProcessDownSample2x2Depth", false);
                Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets2[index], this.bounceTargets[index], "PostProcessBlur5x5VerticalPointGaussian", false);
                Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets[index], this.bounceTargets2[index], "PostProcessBlur5x5HorizontalPointGaussian", false);
                this.myBuilder.postProcessingSecondarySource.SetValue(this.myCubeDepthScaleTargetBounce);
                this.myBuilder.Process(this.bounceTargets2[index], this.bounceTargets[index], "PostProcessBlur17x17VerticalPointGaussianDepth");
                this.myBuilder.Process(this.bounceTargets[index], this.bounceTargets2[index], "PostProcessBlur17x17HorizontalPointGaussianDepth");
                this.myBuilder.Process(this.bounceTargets2[index], this.bounceTargets[index], "PostProcessBlur17x17VerticalPointGaussianDepth");
                this.myBuilder.Process(this.bounceTargets[index], this.bounceTargets2[index], "PostProcessBlur17x17HorizontalPointGaussianDepth");
                // Trace with aCubeSize 256 and aAmbCubesize 32: num2 starts at 64. The first pass
                // writes level 3 and sets num2 to 32; 64 != 32, so the loop repeats. The second
                // pass writes level 4 and sets num2 to 16; 32 == 32, so it stops. index then steps
                // back to 3, whose 96-pixel cross has a 32-pixel centre, and the extra level 4 is
                // left unused.
                do
                {
                    Core.Instance.myRenderer.myPostProcess.Process(this.bounceTargets[index + 1], this.bounceTargets[index], "PostProcessDownSample2x2Point", false);
                    num2 /= 2;
                    index++;
                }
                while ((num2 * 2) != aAmbCubesize);
                index--;
                Core.Instance.myDevice.SetRenderTarget(this.myClipTarget);
                Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.Black, 1f, 0);
                this.batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
                // Crops the centre cell of the chosen level, which starts at (aAmbCubesize,
                // aAmbCubesize), into the top-left of myClipTarget.
                this.batch.Draw(this.bounceTargets[index], new Rectangle(0, 0, aAmbCubesize, aAmbCubesize), new Rectangle?(new Rectangle(aAmbCubesize, aAmbCubesize, aAmbCubesize, aAmbCubesize)), Microsoft.Xna.Framework.Color.White);
                this.batch.End();
                Core.Instance.myDevice.BlendState = BlendState.Opaque;
                Core.Instance.myDevice.SetRenderTarget(aCube, cubeMapFace);
                Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.White, 1f, 0);
                Core.Instance.myRenderer.myPostProcess.Process(this.myClipTarget, "RGBMEncodeTech", false);
            }
        }

        /// <summary>
        /// Renders the six faces seen from the centre of aEnv's extents into someTargets, with
        /// their decoded depths in someDepthTargets. From these it builds the ambient cube and
        /// assigns it to aEnv. On the final bounce it re-renders the faces, supersampled when
        /// enabled. It then builds the reflection cube from whatever faces are in someTargets and
        /// assigns that to aEnv. aCubeSize sets the viewport and must match the face targets.
        /// </summary>
        public void RenderCubeMap(EnviromentalBox aEnv, Scene aScene, RenderTarget2D[] someTargets, RenderTarget2D[] someDepthTargets, int aCubeSize, int aAmbSize, int aEnvIndex)
        {
            Camera aCamera = new Camera();
            aCamera.myAspectRatio = 1f;
            // A 90-degree vertical field of view with aspect 1 makes each face cover exactly one
            // sixth of the sphere around the box centre.
            aCamera.myYFov = 90f;
            Viewport aViewport = new Viewport(0, 0, aCubeSize, aCubeSize);
            CameraInstance aCameraInstance = new CameraInstance(aCamera, aViewport);
            aCameraInstance.SetPosition((aEnv.myExtents.Max + aEnv.myExtents.Min) / 2f);
            // The current MaxEmissive value is captured here and written back after the ambient
            // map and again after the reflection map.
            float valueSingle = Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["MaxEmissive"].GetValueSingle();
            for (int i = 0; i < 6; i++)
            {
                CubeMapFace faces = (CubeMapFace)i;
                Matrix identity = Matrix.Identity;
                // The look-at for each face. The same table appears in the final pass below and in
                // RenderSH, and all three must stay in step with the neighbour rotations in
                // GenerateTargetForScaling.
                switch (faces)
                {
                    case CubeMapFace.NegativeX:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Right, Vector3.Up);
                        break;

                    case CubeMapFace.PositiveY:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Down, Vector3.Forward);
                        break;

                    case CubeMapFace.NegativeZ:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Backward, Vector3.Up);
                        break;

                    case CubeMapFace.PositiveX:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Left, Vector3.Up);
                        break;

                    case CubeMapFace.NegativeY:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Up, Vector3.Backward);
                        break;

                    case CubeMapFace.PositiveZ:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Forward, Vector3.Up);
                        break;
                }
                aCameraInstance.SetOrientation(identity);
                aCameraInstance.Update(0f);
                Core.Instance.myRenderer.myMotionBlurManager.Update(identity, aCameraInstance.myProjectionMatrix);
                Core.Instance.myRenderer.myMotionBlurManager.Update(identity, aCameraInstance.myProjectionMatrix);
                Core.Instance.myLogicRenderer.Clear();
                Core.Instance.myLogicRenderer.myRenderProcessTarget.Clear();
                Core.Instance.myLogicRenderer.myRenderProcessTarget.SetEnvironment(Core.Instance.myLogicRenderer.myScene.myEnviroment);
                // Each face renders with no post-processing and portal culling. Its depth is then
                // decoded out of the renderer's shared depth target before the next face's render
                // overwrites it.
                Core.Instance.myLogicRenderer.RenderFrame(aCameraInstance, someTargets[i], 0f, RenderingType.NO_POST, CullingType.PORTALS);
                Core.Instance.myDevice.BlendState = BlendState.Opaque;
                Core.Instance.myRenderer.myPostProcess.Process(someDepthTargets[i], Core.Instance.myRenderer.myDepthTarget, "RenderDecode", false);
                Core.Instance.myLogicRenderer.myRenderProcessTarget.Clear();
            }
            // Both branches make the same call, so aEnvIndex only selects which pooled cube is
            // filled.
            if (aEnvIndex < 4)
            {
                this.GenerateAmbientCubeMap(this.myAmbCubeTargets[aEnvIndex], someTargets, someDepthTargets, aCubeSize, aAmbSize, false);
                Thread.Sleep(1);
            }
            else
            {
                this.GenerateAmbientCubeMap(this.myAmbCubeTargets[aEnvIndex], someTargets, someDepthTargets, aCubeSize, aAmbSize, false);
                Thread.Sleep(1);
            }
            aEnv.myAmbientEnviromentalMap = this.myAmbCubeTargets[aEnvIndex];
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["MaxEmissive"].SetValue(valueSingle);
            // On the last bounce the faces are rendered a second time, replacing the first-pass
            // contents of someTargets and someDepthTargets before the reflection map is built.
            if (this.isFinal)
            {
                for (int j = 0; j < 6; j++)
                {
                    CubeMapFace face3 = (CubeMapFace)j;
                    Matrix matrix2 = Matrix.Identity;
                    switch (face3)
                    {
                        case CubeMapFace.NegativeX:
                            matrix2 = Matrix.CreateLookAt(Vector3.Zero, Vector3.Right, Vector3.Up);
                            break;

                        case CubeMapFace.PositiveY:
                            matrix2 = Matrix.CreateLookAt(Vector3.Zero, Vector3.Down, Vector3.Forward);
                            break;

                        case CubeMapFace.NegativeZ:
                            matrix2 = Matrix.CreateLookAt(Vector3.Zero, Vector3.Backward, Vector3.Up);
                            break;

                        case CubeMapFace.PositiveX:
                            matrix2 = Matrix.CreateLookAt(Vector3.Zero, Vector3.Left, Vector3.Up);
                            break;

                        case CubeMapFace.NegativeY:
                            matrix2 = Matrix.CreateLookAt(Vector3.Zero, Vector3.Up, Vector3.Backward);
                            break;

                        case CubeMapFace.PositiveZ:
                            matrix2 = Matrix.CreateLookAt(Vector3.Zero, Vector3.Forward, Vector3.Up);
                            break;
                    }
                    aCameraInstance.SetOrientation(matrix2);
                    aCameraInstance.Update(0f);
                    Core.Instance.myRenderer.myMotionBlurManager.Update(matrix2, aCameraInstance.myProjectionMatrix);
                    Core.Instance.myRenderer.myMotionBlurManager.Update(matrix2, aCameraInstance.myProjectionMatrix);
                    Core.Instance.myLogicRenderer.Clear();
                    Core.Instance.myLogicRenderer.myRenderProcessTarget.Clear();
                    Core.Instance.myLogicRenderer.myRenderProcessTarget.SetEnvironment(Core.Instance.myLogicRenderer.myScene.myEnviroment);
                    if ((this.mySuperSampleFactor > 1) && this.isFinal)
                    {
                        // Supersample trace with factor 4: the face renders at 1024 into the last
                        // target, is halved to 512 into target 0, then halved again into the 256
                        // face target. This relies on GenerateProbes having sized the renderer's
                        // targets to 1024.
                        Core.Instance.myLogicRenderer.RenderFrame(aCameraInstance, this.mySuperSampleTargets[this.mySuperSampleTargets.Length - 1], 0f, RenderingType.NO_POST, CullingType.PORTALS);
                        for (int k = this.mySuperSampleTargets.Length - 2; k >= 0; k--)
                        {
                            Core.Instance.myDevice.BlendState = BlendState.Opaque;
                            Core.Instance.myRenderer.myPostProcess.Process(this.mySuperSampleTargets[k], this.mySuperSampleTargets[k + 1], "PostProcessDownSample2x2Point", false);
                            Thread.Sleep(1);
                            Core.Instance.myLogicRenderer.myRenderProcessTarget.Clear();
                        }
                        Core.Instance.myRenderer.myPostProcess.Process(someTargets[j], this.mySuperSampleTargets[0], "PostProcessDownSample2x2Point", false);
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.RenderFrame(aCameraInstance, someTargets[j], 0f, RenderingType.NO_POST, CullingType.PORTALS);
                        Thread.Sleep(1);
                    }
                    Core.Instance.myDevice.BlendState = BlendState.Opaque;
                    Core.Instance.myRenderer.myPostProcess.Process(someDepthTargets[j], Core.Instance.myRenderer.myDepthTarget, "RenderDecode", false);
                    Core.Instance.myLogicRenderer.myRenderProcessTarget.Clear();
                }
            }
            // Both branches make the same call. On bounces before the last, the reflection map is
            // built from the first-pass faces.
            if (aEnvIndex < 1)
            {
                this.GenerateCubeMap3(this.myCubeTargets[aEnvIndex], someTargets, someDepthTargets, aCubeSize, false);
                Thread.Sleep(1);
            }
            else
            {
                this.GenerateCubeMap3(this.myCubeTargets[aEnvIndex], someTargets, someDepthTargets, aCubeSize, false);
                Thread.Sleep(1);
            }
            aEnv.myWorldEnviromentalMap = this.myCubeTargets[aEnvIndex];
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["MaxEmissive"].SetValue(valueSingle);
        }

        /// <summary>
        /// Statics shared by every instance: GenerateCubeMap2 and GenerateCubeMap3 clear first, and
        /// SHCOunt counts SH projections.
        /// </summary>
        static bool first = true;
        static int SHCOunt = 0;

        /// <summary>
        /// RGBM-encodes each rendered probe face into mySHCube, then projects that cube onto
        /// order-3 spherical harmonics. The projection size, someBufferTargets[0].Width / 2, equals
        /// mySHCube's face size because the probe faces are created at the full bake size and the
        /// cube at half of it.
        /// </summary>
        private SH GenerateAmbientCubeMapForSH(RenderTargetCube aCube, RenderTarget2D[] someBufferTargets)
        {
            for (int i = 0; i < 6; i++)
            {
                CubeMapFace cubeMapFace = (CubeMapFace)i;
                Core.Instance.myDevice.SetRenderTarget(this.mySHCube, cubeMapFace);
                Core.Instance.myDevice.Clear(ClearOptions.Target, Microsoft.Xna.Framework.Color.White, 1f, 0);
                Core.Instance.myRenderer.myPostProcess.Process(someBufferTargets[i], "RGBMEncodeTechDS", false);
                Core.Instance.myDevice.SetRenderTarget(null);
            }
            SHCOunt++;
            return this.mySHBuilder.ProjectCubeMapToSH(this.mySHCube, someBufferTargets[0].Width / 2, 3);
        }

        /// <summary>
        /// Renders the six 90-degree faces seen from aPosition into someTargets, at mySHCubeSize,
        /// with a far plane of 75, and returns them projected to SH.
        /// </summary>
        private SH RenderSH(Vector3 aPosition, Scene aScene, RenderTarget2D[] someTargets)
        {
            Camera aCamera = new Camera();
            aCamera.myAspectRatio = 1f;
            aCamera.myYFov = 90f;
            aCamera.myZFar = 75f;
            Viewport aViewport = new Viewport(0, 0, this.mySHCubeSize, this.mySHCubeSize);
            CameraInstance aCameraInstance = new CameraInstance(aCamera, aViewport);
            aCameraInstance.SetPosition(aPosition);
            Stopwatch watch = new Stopwatch();
            watch.Start();
            float valueSingle = Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["MaxEmissive"].GetValueSingle();
            // MaxEmissive is zeroed while the probe faces render and restored afterwards.
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["MaxEmissive"].SetValue(0);
            for (int i = 0; i < 6; i++)
            {
                CubeMapFace faces = (CubeMapFace)i;
                Matrix identity = Matrix.Identity;
                switch (faces)
                {
                    case CubeMapFace.NegativeX:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Right, Vector3.Up);
                        break;

                    case CubeMapFace.PositiveY:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Down, Vector3.Forward);
                        break;

                    case CubeMapFace.NegativeZ:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Backward, Vector3.Up);
                        break;

                    case CubeMapFace.PositiveX:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Left, Vector3.Up);
                        break;

                    case CubeMapFace.NegativeY:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Up, Vector3.Backward);
                        break;

                    case CubeMapFace.PositiveZ:
                        identity = Matrix.CreateLookAt(Vector3.Zero, Vector3.Forward, Vector3.Up);
                        break;
                }
                aCameraInstance.SetOrientation(identity);
                aCameraInstance.Update(0f);
                Core.Instance.myRenderer.myMotionBlurManager.Update(identity, aCameraInstance.myProjectionMatrix);
                Core.Instance.myRenderer.myMotionBlurManager.Update(identity, aCameraInstance.myProjectionMatrix);
                Core.Instance.myLogicRenderer.Clear();
                Core.Instance.myLogicRenderer.myRenderProcessTarget.SetEnvironment(Core.Instance.myLogicRenderer.myScene.myEnviroment);
                Core.Instance.myLogicRenderer.RenderFrame(aCameraInstance, someTargets[i], 0f, RenderingType.NO_POST, CullingType.PORTALS);
                Core.Instance.myDevice.BlendState = BlendState.Opaque;
            }
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["MaxEmissive"].SetValue(valueSingle);
            watch.Stop();
            Stopwatch stopwatch2 = new Stopwatch();
            stopwatch2.Start();
            SH sh = this.GenerateAmbientCubeMapForSH(this.mySHCube, someTargets);
            stopwatch2.Stop();
            return sh;
        }

        /// <summary>
        /// Flags the grid cells where a probe will be rendered. The cell count on each axis is the
        /// truncated extent / aStepSize, and the cell size is the extent divided by that count, so
        /// cells stretch to fill the bounds exactly. Example: an extent of 10 with step 3 gives 3
        /// cells of 3.333, centred at lower + 1.667, 5 and 8.333. An axis whose extent is under one
        /// step gets 0 cells, and no cell is visited. The grid shape must match the one
        /// GenerateProbes computes, because its flags are read with the same indices.
        /// </summary>
        public void DetectProbes(Scene aScene, float aStepSize, out bool[,,] SHCullingGrid)
        {
            Vector3 vector = aScene.myEnviroments.myLowerBounds;
            Vector3 vector2 = aScene.myEnviroments.myHigherBounds;
            Vector3 vector3 = vector2 - vector;
            Vector3 vector4 = vector3 / aStepSize;
            vector4.X = (int)vector4.X;
            vector4.Y = (int)vector4.Y;
            vector4.Z = (int)vector4.Z;
            Vector3 vector5 = vector3 / vector4;
            Vector3 vector6 = vector5 / 2f;
            SHCullingGrid = new bool[(int)vector4.X, (int)vector4.Y, (int)vector4.Z];
            int num = 0;
            // The loops run Y, then Z, then X, starting at the centre of the first cell. The
            // counters num3, num and num2 turn each world position back into [x, y, z] indices.
            for (float i = vector.Y + vector6.Y; i < vector2.Y; i += vector5.Y)
            {
                int num2 = 0;
                for (float j = vector.Z + vector6.Z; j < vector2.Z; j += vector5.Z)
                {
                    int num3 = 0;
                    for (float k = vector.X + vector6.X; k < vector2.X; k += vector5.X)
                    {
                        Vector3 aPos = new Vector3(k, i, j);
                        // A cell is flagged when the scene's environments intersect a small box
                        // around its centre whose size is 1% of the cell.
                        if (aScene.myEnviroments.Intersects(aPos, vector5 * 0.01f))
                        {
                            SHCullingGrid[num3, num, num2] = true;
                        }
                        else
                        {
                            SHCullingGrid[num3, num, num2] = false;
                        }
                        num3++;
                    }
                    num2++;
                }
                num++;
            }
        }
        /// <summary>
        /// Maps aFloat to a byte as aFloat * 32 + 128, clamped to 0-255. Example: 0 gives 128, 1
        /// gives 160, -4 gives 0, and values of about 3.97 or more give 255.
        /// </summary>
        private byte ToByteCompress2(float aFloat)
        {
            float num = aFloat / 2f;
            num *= 0x40;
            num += 0x80;
            if (num < 0f)
            {
                num = 0f;
            }
            if (num > 255f)
            {
                num = 255f;
            }
            return (byte)num;
        }
        /// <summary>
        /// Clamps aFloat to [-2, 2] and maps it linearly onto 0-255 as (aFloat + 2) / 4 * 256. The
        /// 255.9 cap keeps +2 from reaching 256. Example: -2 gives 0, 0 gives 128, 1 gives 192 and
        /// 2 gives 255.
        /// </summary>
        private byte ToByteCompress(float aFloat)
        {
            float num = Math.Max((float)-2f, aFloat);
            num = Math.Min(num, 2f);
            num += 2f;
            num /= 4f;
            num *= 0x100;
            num = Math.Min(255.9f, num);
            return (byte)num;
        }

        /// <summary>
        /// The whole bake. It allocates every pool, disposes the environments' old cube maps,
        /// uploads an initial SH grid of default probes, then runs aBounceCount bounces. Each
        /// bounce renders and projects every flagged probe, re-uploads the grid, and rebuilds each
        /// environment's cube maps. Finally it disposes the pools, restores the renderer's target
        /// size when supersampling was used, registers the finished cubes, and sets BounceBoost to
        /// aGIStrength. aBakeSize sets the probe face size and must be even, since the SH cube uses
        /// half of it.
        /// </summary>
        public void GenerateProbes(Scene aScene, int aBounceCount, float aStepSize, int aBakeSize, float aBounceStrength, float aGIStrength)
        {
            this.isFinal = false;
            this.batch = new SpriteBatch(Core.Instance.myDevice);
            this.myCubeScaleTarget = new RenderTarget2D(Core.Instance.myDevice, 0x300, 0x300, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
            this.myCubeDepthScaleTarget = new RenderTarget2D(Core.Instance.myDevice, 0x300, 0x300, false, SurfaceFormat.Single, DepthFormat.None);
            this.myCubeDepthScaleTargetBounce = new RenderTarget2D(Core.Instance.myDevice, 0x180, 0x180, false, SurfaceFormat.Single, DepthFormat.None);
            this.myClipTarget = new RenderTarget2D(Core.Instance.myDevice, 0x20, 0x20, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
            this.myCubeClipTarget = new RenderTarget2D(Core.Instance.myDevice, 0x100, 0x100, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
            this.mySHCubeSize = aBakeSize;
            this.mySHBuilder = new SHBuilder();
            int num = 1;
            if (this.mySuperSampleFactor > 1)
            {
                // Each power of two in the factor adds one target of double the size, and num ends
                // as the final scale: factor 4 gives targets of 512 and 1024 with num = 4.
                int num2 = (int)Math.Log((double)this.mySuperSampleFactor, 2.0);
                this.mySuperSampleTargets = new RenderTarget2D[num2];
                for (int i = 0; i < num2; i++)
                {
                    num *= 2;
                    this.mySuperSampleTargets[i] = new RenderTarget2D(Core.Instance.myDevice, 0x100 * num, 0x100 * num, false, SurfaceFormat.HdrBlendable, DepthFormat.Depth24);
                }
            }
            for (int j = 0; j < Core.Instance.myCurrentScene.myEnviroments.myEnviroments.Count; j++)
            {
                // Only box 0 of each environment receives maps, so only its old maps are disposed
                // here.
                if (Core.Instance.myCurrentScene.myEnviroments.myEnviroments[j].myBoxes[0].myAmbientEnviromentalMap != null)
                {
                    Core.Instance.myCurrentScene.myEnviroments.myEnviroments[j].myBoxes[0].myAmbientEnviromentalMap.Dispose();
                    Core.Instance.myCurrentScene.myEnviroments.myEnviroments[j].myBoxes[0].myAmbientEnviromentalMap = null;
                }
                if (Core.Instance.myCurrentScene.myEnviroments.myEnviroments[j].myBoxes[0].myWorldEnviromentalMap != null)
                {
                    Core.Instance.myCurrentScene.myEnviroments.myEnviroments[j].myBoxes[0].myWorldEnviromentalMap.Dispose();
                    Core.Instance.myCurrentScene.myEnviroments.myEnviroments[j].myBoxes[0].myWorldEnviromentalMap = null;
                }
                // One 32-pixel ambient cube and one 256-pixel reflection cube with full mip chains
                // are created per environment. They use Color format because the faces are written
                // RGBM-encoded.
                this.myAmbCubeTargets.Add(new RenderTargetCube(Core.Instance.myDevice, 0x20, true, SurfaceFormat.Color, DepthFormat.None));
                this.myCubeTargets.Add(new RenderTargetCube(Core.Instance.myDevice, 0x100, true, SurfaceFormat.Color, DepthFormat.None));
            }
            this.mySHCube = new RenderTargetCube(Core.Instance.myDevice, this.mySHCubeSize / 2, true, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D[] targetArray = new RenderTarget2D[6];
            RenderTarget2D[] targetArray2 = new RenderTarget2D[6];
            RenderTarget2D[] targetArray3 = new RenderTarget2D[6];
            this.myCubeDepthScaleTargets = new RenderTarget2D[6];
            this.myCubeTopLevelScaleTargets = new RenderTarget2D[6];
            for (int k = 0; k < 6; k++)
            {
                // targetArray holds six 256 colour faces with depth for rendering, targetArray2
                // their decoded single-channel depths, and targetArray3 the six bake-size faces
                // used by the probes.
                targetArray[k] = new RenderTarget2D(Core.Instance.myDevice, 0x100, 0x100, false, SurfaceFormat.HdrBlendable, DepthFormat.Depth24);
                targetArray2[k] = new RenderTarget2D(Core.Instance.myDevice, 0x100, 0x100, false, SurfaceFormat.Single, DepthFormat.None);
                this.myCubeDepthScaleTargets[k] = new RenderTarget2D(Core.Instance.myDevice, 0x300, 0x300, false, SurfaceFormat.Single, DepthFormat.None);
                this.myCubeTopLevelScaleTargets[k] = new RenderTarget2D(Core.Instance.myDevice, 0x300, 0x300, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
                targetArray3[k] = new RenderTarget2D(Core.Instance.myDevice, this.mySHCubeSize, this.mySHCubeSize, false, SurfaceFormat.HdrBlendable, DepthFormat.Depth24);
            }
            // log2(256) + 1 = 9 levels, with faces of 256, 128, ... 1; each level's cross is three
            // times its face size.
            int num4 = ((int)Math.Log((double)0x100, 2.0)) + 1;
            this.bounceTargets = new RenderTarget2D[num4];
            this.bounceTargets2 = new RenderTarget2D[num4];
            this.clipTargets = new RenderTarget2D[num4];
            this.clipRGB10Targets = new RenderTarget2D[num4];
            this.clipBounceTargets = new RenderTarget2D[6, num4];
            int aWidthAndHeight = 0x100;
            for (int m = 0; m < num4; m++)
            {
                this.bounceTargets[m] = new RenderTarget2D(Core.Instance.myDevice, aWidthAndHeight * 3, aWidthAndHeight * 3, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
                this.bounceTargets2[m] = new RenderTarget2D(Core.Instance.myDevice, aWidthAndHeight * 3, aWidthAndHeight * 3, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
                this.clipTargets[m] = new RenderTarget2D(Core.Instance.myDevice, aWidthAndHeight, aWidthAndHeight, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
                this.clipRGB10Targets[m] = new RenderTarget2D(Core.Instance.myDevice, aWidthAndHeight, aWidthAndHeight, false, SurfaceFormat.Color, DepthFormat.None);
                for (int n = 0; n < 6; n++)
                {
                    this.clipBounceTargets[n, m] = new RenderTarget2D(Core.Instance.myDevice, aWidthAndHeight, aWidthAndHeight, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
                }
                aWidthAndHeight /= 2;
            }
            this.myBuilder = new CubeMapBlurerHelper(Core.Instance.myDevice);
            Vector3 lowerBounds = Core.Instance.myCurrentScene.myEnviroments.myLowerBounds;
            Vector3 higherBounds = Core.Instance.myCurrentScene.myEnviroments.myHigherBounds;
            // The grid dimensions are computed exactly as in DetectProbes, so flagArray and
            // sharray have the same shape and share indices.
            Vector3 vector3 = higherBounds - lowerBounds;
            Vector3 vector4 = vector3 / aStepSize;
            vector4.X = (int)vector4.X;
            vector4.Y = (int)vector4.Y;
            vector4.Z = (int)vector4.Z;
            Vector3 vector5 = vector3 / vector4;
            Vector3 vector6 = vector5 / 2f;
            SH[,,] sharray = new SH[(int)vector4.X, (int)vector4.Y, (int)vector4.Z];
            bool[,,] flagArray;
            this.DetectProbes(aScene, aStepSize, out flagArray);
            for (int num6 = 0; num6 < ((int)vector4.Y); num6++)
            {
                for (int num7 = 0; num7 < ((int)vector4.Z); num7++)
                {
                    for (int num8 = 0; num8 < ((int)vector4.X); num8++)
                    {
                        sharray[num8, num6, num7] = new SH(3);
                    }
                }
            }
            // Seven byte layers, one per coefficient vector from GenerateCoeffs, each holding four
            // bytes per probe. Probe (x, y, z) starts at (x + y * X + z * X * Y) * 4. Example:
            // with X = 4 and Y = 3, probe (1, 2, 1) is at 1 + 8 + 12 = 21, so its bytes are 84-87.
            byte[,] buffer = new byte[7, ((((int)vector4.X) * ((int)vector4.Y)) * ((int)vector4.Z)) * 4];
            for (int num9 = 0; num9 < ((int)vector4.X); num9++)
            {
                for (int num10 = 0; num10 < ((int)vector4.Y); num10++)
                {
                    for (int num11 = 0; num11 < ((int)vector4.Z); num11++)
                    {
                        Vector4[] vectorArray;
                        sharray[num9, num10, num11].GenerateCoeffs(out vectorArray);
                        for (int num12 = 0; num12 < 7; num12++)
                        {
                            buffer[num12, ((num9 + (num10 * ((int)vector4.X))) + ((num11 * ((int)vector4.X)) * ((int)vector4.Y))) * 4] = this.ToByteCompress(vectorArray[num12].X);
                            buffer[num12, (((num9 + (num10 * ((int)vector4.X))) + ((num11 * ((int)vector4.X)) * ((int)vector4.Y))) * 4) + 1] = this.ToByteCompress(vectorArray[num12].Y);
                            buffer[num12, (((num9 + (num10 * ((int)vector4.X))) + ((num11 * ((int)vector4.X)) * ((int)vector4.Y))) * 4) + 2] = this.ToByteCompress(vectorArray[num12].Z);
                            buffer[num12, (((num9 + (num10 * ((int)vector4.X))) + ((num11 * ((int)vector4.X)) * ((int)vector4.Y))) * 4) + 3] = this.ToByteCompress(vectorArray[num12].W);
                        }
                    }
                }
            }
            // Before the first bounce, the scene's environments already hold a grid built from
            // default SH(3) probes, together with its base, scale and resolution. Each layer is a
            // Color Texture3D, so four bytes per texel fill it exactly.
            Core.Instance.myCurrentScene.myEnviroments.mySHGridArray = new Texture3D[7];
            Core.Instance.myCurrentScene.myEnviroments.mySHBase = lowerBounds;
            Core.Instance.myCurrentScene.myEnviroments.mySHScale = vector3;
            Core.Instance.myCurrentScene.myEnviroments.mySHRes = vector4;
            for (int num14 = 0; num14 < 7; num14++)
            {
                Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[num14] = new Texture3D(Core.Instance.myDevice, (int)vector4.X, (int)vector4.Y, (int)vector4.Z, false, SurfaceFormat.Color);
                byte[] data = new byte[((((int)vector4.X) * ((int)vector4.Y)) * ((int)vector4.Z)) * 4];
                for (int num15 = 0; num15 < (((((int)vector4.X) * ((int)vector4.Y)) * ((int)vector4.Z)) * 4); num15++)
                {
                    // Copies one layer of the 2D buffer into a flat array, because SetData takes a
                    // one-dimensional array.
                    data[num15] = buffer[num14, num15];
                }
                Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[num14].SetData<byte>(data);
            }
            // BounceBoost holds aBounceStrength for the duration of the bake and is replaced by
            // aGIStrength at the end.
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["BounceBoost"].SetValue(aBounceStrength);
            for (int num16 = 0; num16 < aBounceCount; num16++)
            {
                if (num16 == (aBounceCount - 1))
                {
                    // Only the last bounce sets isFinal, which turns on RenderCubeMap's
                    // supersampled final pass.
                    this.isFinal = true;
                }
                Stopwatch watch = new Stopwatch();
                Stopwatch watch2 = new Stopwatch();
                Stopwatch watch3 = new Stopwatch();
                watch.Start();
                // The renderer's targets are resized to the probe face size before the probes are
                // rendered.
                Core.Instance.myRenderer.CreateRenderTargets(new Point(this.mySHCubeSize, this.mySHCubeSize));
                watch2.Start();
                int num17 = 0;
                // This walk uses the same start, step and Y/Z/X order as DetectProbes, so the
                // counters index flagArray the same way the flags were written. Unflagged cells
                // get a default SH(3).
                for (float m = lowerBounds.Y + vector6.Y; m < higherBounds.Y; m += vector5.Y)
                {
                    int num18 = 0;
                    for (float num19 = lowerBounds.Z + vector6.Z; num19 < higherBounds.Z; num19 += vector5.Z)
                    {
                        int num20 = 0;
                        for (float num21 = lowerBounds.X + vector6.X; num21 < higherBounds.X; num21 += vector5.X)
                        {
                            Vector3 aPosition = new Vector3(num21, m, num19);
                            if (flagArray[num20, num17, num18])
                            {
                                sharray[num20, num17, num18] = this.RenderSH(aPosition, aScene, targetArray3);
                            }
                            else
                            {
                                sharray[num20, num17, num18] = new SH(3);
                            }
                            num20++;
                        }
                        num18++;
                    }
                    num17++;
                }
                watch2.Stop();
                watch3.Start();
                byte[,] buffer2 = new byte[7, ((((int)vector4.X) * ((int)vector4.Y)) * ((int)vector4.Z)) * 4];
                for (int num22 = 0; num22 < ((int)vector4.X); num22++)
                {
                    for (int num23 = 0; num23 < ((int)vector4.Y); num23++)
                    {
                        for (int num24 = 0; num24 < ((int)vector4.Z); num24++)
                        {
                            Vector4[] vectorArray2;
                            sharray[num22, num23, num24].GenerateCoeffs(out vectorArray2);
                            for (int num25 = 0; num25 < 7; num25++)
                            {
                                buffer2[num25, ((num22 + (num23 * ((int)vector4.X))) + ((num24 * ((int)vector4.X)) * ((int)vector4.Y))) * 4] = this.ToByteCompress(vectorArray2[num25].X);
                                buffer2[num25, (((num22 + (num23 * ((int)vector4.X))) + ((num24 * ((int)vector4.X)) * ((int)vector4.Y))) * 4) + 1] = this.ToByteCompress(vectorArray2[num25].Y);
                                buffer2[num25, (((num22 + (num23 * ((int)vector4.X))) + ((num24 * ((int)vector4.X)) * ((int)vector4.Y))) * 4) + 2] = this.ToByteCompress(vectorArray2[num25].Z);
                                buffer2[num25, (((num22 + (num23 * ((int)vector4.X))) + ((num24 * ((int)vector4.X)) * ((int)vector4.Y))) * 4) + 3] = this.ToByteCompress(vectorArray2[num25].W);
                            }
                        }
                    }
                }
                watch3.Stop();
                // A new set of seven textures replaces the previous grid. myGridBuffer keeps this
                // bounce's packed bytes on the CPU.
                Core.Instance.myCurrentScene.myEnviroments.mySHGridArray = new Texture3D[7];
                Core.Instance.myCurrentScene.myEnviroments.mySHBase = lowerBounds;
                Core.Instance.myCurrentScene.myEnviroments.mySHScale = vector3;
                Core.Instance.myCurrentScene.myEnviroments.myGridBuffer = buffer2;
                for (int num27 = 0; num27 < 7; num27++)
                {
                    Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[num27] = new Texture3D(Core.Instance.myDevice, (int)vector4.X, (int)vector4.Y, (int)vector4.Z, false, SurfaceFormat.Color);
                    byte[] data = new byte[((((int)vector4.X) * ((int)vector4.Y)) * ((int)vector4.Z)) * 4];
                    for (int num28 = 0; num28 < (((((int)vector4.X) * ((int)vector4.Y)) * ((int)vector4.Z)) * 4); num28++)
                    {
                        data[num28] = buffer2[num27, num28];
                    }
                    Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[num27].SetData<byte>(data);
                }
                watch.Stop();
                // Timing.txt in the working directory receives this bounce's elapsed milliseconds,
                // measured from the resize through the grid upload. It is overwritten on every
                // bounce.
                File.WriteAllText("Timing.txt", watch.ElapsedMilliseconds.ToString());
                // The renderer is resized to 256 * num (1024 with a factor of 4) so the largest
                // supersample target can be rendered at full size.
                Core.Instance.myRenderer.CreateRenderTargets(new Point(0x100 * num, 0x100 * num));
                for (int num29 = 0; num29 < Core.Instance.myCurrentScene.myEnviroments.myEnviroments.Count; num29++)
                {
                    Thread.Sleep(3);
                    // Each environment's box 0 gets 256-pixel reflection faces and a 32-pixel
                    // ambient cube, taken from the pooled cubes at the environment's index.
                    this.RenderCubeMap(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[num29].myBoxes[0], aScene, targetArray, targetArray2, 0x100, 0x20, num29);
                }
            }
            // Disposes the per-level pools, but keeps the finished cube maps that the environments
            // now reference.
            for (int num30 = 0; num30 < num4; num30++)
            {
                this.bounceTargets[num30].Dispose();
                this.bounceTargets[num30] = null;
                this.bounceTargets2[num30].Dispose();
                this.bounceTargets2[num30] = null;
                this.clipTargets[num30].Dispose();
                this.clipTargets[num30] = null;
                this.clipRGB10Targets[num30].Dispose();
                this.clipRGB10Targets[num30] = null;
                for (int num31 = 0; num31 < 6; num31++)
                {
                    this.clipBounceTargets[num31, num30].Dispose();
                    this.clipBounceTargets[num31, num30] = null;
                }
            }
            if (this.mySuperSampleFactor > 1)
            {
                int num32 = (int)Math.Log((double)this.mySuperSampleFactor, 2.0);
                for (int num33 = 0; num33 < num32; num33++)
                {
                    this.mySuperSampleTargets[num33].Dispose();
                    this.mySuperSampleTargets[num33] = null;
                }
                this.mySuperSampleTargets = null;
                // The renderer's targets return to the back-buffer size; this happens only inside
                // the supersampling branch.
                Core.Instance.myRenderer.CreateRenderTargets(new Point(Core.Instance.myDevice.PresentationParameters.BackBufferWidth, Core.Instance.myDevice.PresentationParameters.BackBufferHeight));
            }
            this.myClipTarget.Dispose();
            this.myClipTarget = null;
            this.myCubeClipTarget.Dispose();
            this.myCubeClipTarget = null;
            this.clipBounceTargets = null;
            this.myCubeDepthScaleTarget.Dispose();
            this.myCubeDepthScaleTarget = null;
            this.myCubeScaleTarget.Dispose();
            this.myCubeScaleTarget = null;
            this.bounceTargets = null;
            this.bounceTargets2 = null;
            for (int num34 = 0; num34 < 6; num34++)
            {
                targetArray[num34].Dispose();
                targetArray[num34] = null;
                targetArray2[num34].Dispose();
                targetArray2[num34] = null;
                this.myCubeDepthScaleTargets[num34].Dispose();
                this.myCubeDepthScaleTargets[num34] = null;
                this.myCubeTopLevelScaleTargets[num34].Dispose();
                this.myCubeTopLevelScaleTargets[num34] = null;
            }
            // myAmbCubeTargets holds one entry per environment, so its count lines up with the
            // environment list while each environment's two finished maps are passed to
            // Common.Root.
            for (int num35 = 0; num35 < this.myAmbCubeTargets.Count; num35++)
            {
                Common.Root.Instance.AddCubeTexture(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[num35].myBoxes[0].myAmbientEnviromentalMap);
                Common.Root.Instance.AddCubeTexture(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[num35].myBoxes[0].myWorldEnviromentalMap);
            }
            this.batch.Dispose();
            this.batch = null;
            this.myBuilder = null;
            this.myCubeDepthScaleTargets = null;
            this.myCubeTopLevelScaleTargets = null;
            Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["BounceBoost"].SetValue(aGIStrength);
        }

        /// <summary>
        /// Holds the colour bytes that UpdateCube reads from an encoded level before writing them
        /// into a cube face.
        /// </summary>
        private class MipMapData
        {
            public Microsoft.Xna.Framework.Color[] someData;
        }
    }
}
