/*
 * Builds the proxy meshes for deferred lights procedurally: a sphere, a lower hemisphere, a denser
 * sphere, a cone and a box. It also builds heightfield terrain tiles and loads content models.
 * Each light Create method fills a vertex and index buffer on Core.Instance.myDevice and wraps
 * them in a single-surface Model_Mesh. It loads the matching light effect and stores the result in
 * a static cache field. The Get methods create a mesh lazily on first use through
 * Core.Instance.myContent. Every Create method also stores its ContentManager in myContentManager,
 * which LoadModel later reads.
 */
using System;
using Common;
using Common.Animation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class ModelFactory
    {
        /// <summary>
        /// Multiplier for terrain texture coordinates. A vertex's UV is its grid position over the
        /// texture size times 32, so the surface textures repeat 32 times across the whole
        /// heightfield.
        /// </summary>
        private const float myUvScaleFactor = 32.0f;

        /// <summary>
        /// Cache fields, filled by the Create methods and returned by the Get methods. Calling a
        /// Create method again replaces the cached node with a new one.
        /// </summary>
        private static ModelNode mySphereModel = null;
        private static ModelNode myConeModel = null;
        private static ModelNode myBoxModel = null;
        private static ModelNode myVPLSphereModel = null;
        private static ModelNode myHemiSphereModel = null;

        /// <summary>
        /// Assigned by every light Create method and read by LoadModel, so it must be set, either
        /// that way or directly, before LoadModel runs.
        /// </summary>
        public static ContentManager myContentManager = null;

        /// <summary>
        /// The factory's own running count for meshes loaded through LoadModel. It is swapped into
        /// Model_Mesh.myHiddenModelMeshCounter only while a load is in progress.
        /// </summary>
        private static int myMeshCounter = 5;

        /// <summary>
        /// The sphere is an 8x8 latitude/longitude grid of radius 1.05. Latitude starts at -90
        /// degrees and steps 25.714285 (180/7), so row 7 lands on +90. Longitude steps 51.42857
        /// (360/7), so column 7 repeats column 0 and the seam closes without index wrapping.
        /// </summary>
        public static ModelNode CreateLightSphere(ContentManager aContentManager)
        {
            myContentManager = aContentManager;
            ModelNode returnModel = new ModelNode();
            Model_Mesh mesh = new Model_Mesh();

            // 64 vertices, plus 6 indices for each of the 7x7 grid cells: 294 indices.
            VertexPosition[] points = new VertexPosition[8 * 8];
            ushort[] indices = new ushort[6 * (8-1) * (8-1)];

            float lat = MathHelper.ToRadians(-90);
            float lon = 0;
            
            for (int i = 0; i < 8; ++i)
            {
                lon = 0;
                for (int j = 0; j < 8; ++j)
                {
                    // Spherical to Cartesian with z as the pole axis. At latitude -90 all 8 points
                    // of row 0 collapse to (0, 0, -1.05).
                    points[i * 8 + j].Position = new Vector3((float)Math.Cos(lat) * (float)Math.Cos(lon) * 1.05f,
                                                         (float)Math.Cos(lat) * (float)Math.Sin(lon) * 1.05f,
                                                          (float)Math.Sin(lat) * 1.05f);
                    lon += MathHelper.ToRadians(51.42857f);
                }
                lat += MathHelper.ToRadians(25.714285f);
            }
            int index = 0;
            for (int i = 0; i < 7; ++i)
            {
                for (int j = 0; j < 7; ++j)
                {
                    // Each cell gives two triangles: (i,j),(i,j+1),(i+1,j) and
                    // (i,j+1),(i+1,j+1),(i+1,j). For i=0, j=0 these are 0,1,8 and 1,9,8.
                    indices[index] = (ushort)(i * 8 + j);
                    indices[index + 1] = (ushort)(i * 8 + j + 1);
                    indices[index + 2] = (ushort)((i + 1) * 8 + j);
                    indices[index + 3] = (ushort)(i * 8 + (j + 1));
                    indices[index + 4] = (ushort)((i + 1) * 8 + (j + 1)); ;
                    indices[index + 5] = (ushort)((i + 1) * 8 + j);
                    index += 6;
                }    
            }
            mesh.myVertexData.myNrOfVertices = points.Length;
            mesh.myVertexData.myVertexBuffer = new VertexBuffer(Core.Instance.myDevice, new VertexDeclaration(VertexPosition.VertexElements), points.Length, BufferUsage.None);
            mesh.myVertexData.myVertexBuffer.SetData(points);
            mesh.myVertexData.myBinding = new VertexBufferBinding(mesh.myVertexData.myVertexBuffer, 0, 0);
            // index has reached 294 here, so the buffer holds exactly the indices written, forming
            // 98 triangles in the one surface.
            mesh.myIndexData.myNrOfIndices = index;
            mesh.myIndexData.myIndexBuffer = new IndexBuffer(Core.Instance.myDevice, IndexElementSize.SixteenBits, mesh.myIndexData.myNrOfIndices, BufferUsage.None);
            mesh.myIndexData.myIndexBuffer.SetData(indices);
            mesh.mySurfaces.Add(new Surface());

            mesh.mySurfaces[0].myNrOfTriangles = mesh.myIndexData.myNrOfIndices / 3;
            mesh.mySurfaces[0].myIndexCount = mesh.myIndexData.myNrOfIndices;
            mesh.mySurfaces[0].myMaterial = new Material();
            // The content manager returns its already loaded instance when the same asset name is
            // requested again. The meshes that load this shader therefore share one effect object.
            mesh.myEffect = aContentManager.Load<Effect>("shaders\\DeferredPointLight");

            returnModel.myMesh = mesh;
            returnModel.myTransformationNode = new TransformationNode();
            mySphereModel = returnModel;

            returnModel.myBoundingSphere.Radius = 1;
            returnModel.myBoundingBox.Min = -Vector3.One;
            returnModel.myBoundingBox.Max = Vector3.One;
            return returnModel;
        }

        /// <summary>
        /// The lower hemisphere is a 6x12 grid. Latitude steps 18 degrees from -90, so the rows sit
        /// at -90, -72, -54, -36, -18 and 0, and the last row lies on the equator at z=0. Longitude
        /// steps 32.727272 (360/11), so column 11 repeats column 0.
        /// </summary>
        public static ModelNode CreateLightHemiSphere(ContentManager aContentManager)
        {
            myContentManager = aContentManager;
            ModelNode returnModel = new ModelNode();
            Model_Mesh mesh = new Model_Mesh();

            VertexPosition[] points = new VertexPosition[12 * 6];
            // 5x11 cells at 6 indices each (330), plus 9 cap triangles (27): 357 indices in total.
            ushort[] indices = new ushort[6 * (6 - 1) * 11 + 9 * 3];

            float lat = MathHelper.ToRadians(-90);
            float lon = 0;

            for (int i = 0; i < 6; ++i)
            {
                lon = 0;
                for (int j = 0; j < 12; ++j)
                {
                    points[i * 12 + j].Position = new Vector3((float)Math.Cos(lat) * (float)Math.Cos(lon) * 1.05f,
                                                         (float)Math.Cos(lat) * (float)Math.Sin(lon) * 1.05f,
                                                          (float)Math.Sin(lat) * 1.05f);
                    lon += MathHelper.ToRadians(32.727272f);
                }
                lat += MathHelper.ToRadians( 18.0f);
            }
            int index = 0;
            for (int i = 0; i < (5); ++i)
            {
                for (int j = 0; j < (11); ++j)
                {
                    // Indices are written back to front compared with CreateLightSphere:
                    // (i+1,j),(i,j+1),(i,j) and so on. The grid triangles therefore have the
                    // opposite winding.
                    indices[index + 2] = (ushort)(i * 12 + j);
                    indices[index + 1] = (ushort)(i * 12 + j + 1);
                    indices[index] = (ushort)((i + 1) * 12 + j);

                    indices[index + 5] = (ushort)(i * 12 + (j + 1));
                    indices[index + 4] = (ushort)((i + 1) * 12 + (j + 1));
                    indices[index + 3] = (ushort)((i + 1) * 12 + j);
                    index += 6;
                }
            }
            //close
            ushort closingPointsOffset = 5 * 12;
            // Closes the flat equator disc as a fan around vertex 60, the first vertex of the
            // equator row. Triangle i is (60, 62+i, 61+i), so i=0 gives 60,62,61 and i=8 gives
            // 60,70,69. Vertex 71 duplicates 60, so the 11 distinct rim points need exactly 9
            // triangles.
            for (ushort i = 0; i < 9; ++i)
            {
                indices[index] = closingPointsOffset;
                indices[index + 2] = (ushort)(i + 1 + closingPointsOffset);
                indices[index + 1] = (ushort)(i + 2 + closingPointsOffset);
                index += 3;
            }
            mesh.myVertexData.myNrOfVertices = points.Length;
            mesh.myVertexData.myVertexBuffer = new VertexBuffer(Core.Instance.myDevice, new VertexDeclaration(VertexPosition.VertexElements), points.Length, BufferUsage.None);
            mesh.myVertexData.myVertexBuffer.SetData(points);
            mesh.myVertexData.myBinding = new VertexBufferBinding(mesh.myVertexData.myVertexBuffer, 0, 0);
            mesh.myIndexData.myNrOfIndices = index;
            mesh.myIndexData.myIndexBuffer = new IndexBuffer(Core.Instance.myDevice, IndexElementSize.SixteenBits, mesh.myIndexData.myNrOfIndices, BufferUsage.None);
            mesh.myIndexData.myIndexBuffer.SetData(indices);
            mesh.mySurfaces.Add(new Surface());

            mesh.mySurfaces[0].myNrOfTriangles = mesh.myIndexData.myNrOfIndices / 3;
            mesh.mySurfaces[0].myIndexCount = mesh.myIndexData.myNrOfIndices;
            mesh.mySurfaces[0].myMaterial = new Material();
            mesh.myEffect = aContentManager.Load<Effect>("shaders\\DeferredPointLight");

            returnModel.myMesh = mesh;
            returnModel.myTransformationNode = new TransformationNode();
            myHemiSphereModel = returnModel;

            returnModel.myBoundingSphere.Radius = 1;
            returnModel.myBoundingBox.Min = -Vector3.One;
            returnModel.myBoundingBox.Max = Vector3.One;
            return returnModel;
        }

        /// <summary>
        /// The denser sphere is a 12x12 grid. Latitude steps 16.363636 (180/11) from -90 to +90,
        /// and longitude steps 360/11, so column 11 repeats column 0. This gives 144 vertices and
        /// 11x11x6 = 726 indices, with the same triangle order as CreateLightSphere.
        /// </summary>
        public static ModelNode CreateVPLLightSphere(ContentManager aContentManager)
        {
            myContentManager = aContentManager;
            ModelNode returnModel = new ModelNode();
            Model_Mesh mesh = new Model_Mesh();

            VertexPosition[] points = new VertexPosition[12 * 12];
            ushort[] indices = new ushort[6 * (12 - 1) * (12 - 1)];

            float lat = MathHelper.ToRadians(-90);
            float lon = 0;

            for (int i = 0; i < (12 ); ++i)
            {
                lon = 0;
                for (int j = 0; j < 12; ++j)
                {
                    points[i * 12 + j].Position = new Vector3((float)Math.Cos(lat) * (float)Math.Cos(lon) * 1.05f,
                                                         (float)Math.Cos(lat) * (float)Math.Sin(lon) * 1.05f,
                                                          (float)Math.Sin(lat) * 1.05f);
                    lon += MathHelper.ToRadians(32.727272f);
                }
                lat += MathHelper.ToRadians(16.363636f);
            }
            int index = 0;
            for (int i = 0; i < (11); ++i)
            {
                for (int j = 0; j < (11); ++j)
                {
                    indices[index] = (ushort)(i * 12 + j);
                    indices[index + 1] = (ushort)(i * 12 + j + 1);
                    indices[index + 2] = (ushort)((i + 1) * 12 + j);
                    indices[index + 3] = (ushort)(i * 12 + (j + 1));
                    indices[index + 4] = (ushort)((i + 1) * 12 + (j + 1));
                    indices[index + 5] = (ushort)((i + 1) * 12 + j);
                    index += 6;
                }
            }
            mesh.myVertexData.myNrOfVertices = points.Length;
            mesh.myVertexData.myVertexBuffer = new VertexBuffer(Core.Instance.myDevice, new VertexDeclaration(VertexPosition.VertexElements), points.Length, BufferUsage.None);
            mesh.myVertexData.myVertexBuffer.SetData(points);
            mesh.myVertexData.myBinding = new VertexBufferBinding(mesh.myVertexData.myVertexBuffer, 0, 0);
            mesh.myIndexData.myNrOfIndices = index;
            mesh.myIndexData.myIndexBuffer = new IndexBuffer(Core.Instance.myDevice, IndexElementSize.SixteenBits, mesh.myIndexData.myNrOfIndices, BufferUsage.None);
            mesh.myIndexData.myIndexBuffer.SetData(indices);
            mesh.mySurfaces.Add(new Surface());

            mesh.mySurfaces[0].myNrOfTriangles = mesh.myIndexData.myNrOfIndices / 3;
            mesh.mySurfaces[0].myIndexCount = mesh.myIndexData.myNrOfIndices;
            mesh.mySurfaces[0].myMaterial = new Material();
            mesh.myEffect = aContentManager.Load<Effect>("shaders\\DeferredPointLight");

            returnModel.myMesh = mesh;
            returnModel.myTransformationNode = new TransformationNode();
            // Unlike the other light meshes, no bounding sphere or box is assigned here.
            myVPLSphereModel = returnModel;
            return returnModel;
        }

        /// <summary>
        /// The cone has its apex at the origin (vertex 0) and a base ring of radius 1.03 at z=-1
        /// (vertices 1 to 22). The ring starts at -90 degrees and steps 17.142857 (360/21), so
        /// vertex 22 lands on vertex 1 and closes the ring.
        /// </summary>
        public static ModelNode CreateLightCone(ContentManager aContentManager)
        {
            myContentManager = aContentManager;
            ModelNode returnModel = new ModelNode();
            Model_Mesh mesh = new Model_Mesh();

            VertexPosition[] points = new VertexPosition[3 + 20];
            // 20 ring segments, times 3 indices, times 2 gives 120 slots. These are filled exactly
            // by 21 side triangles (63) and 19 base triangles (57).
            ushort[] indices = new ushort[(points.Length - 3) * 3 * 2];

            float lon = MathHelper.ToRadians(-90);
            points[0].Position = Vector3.Zero;
            for (int i = 0; i < 20 + 2; ++i)
            {
                points[1 + i].Position = new Vector3((float)Math.Cos(lon) * 1.03f, (float)Math.Sin(lon) * 1.03f, -1.00f);
                lon += MathHelper.ToRadians(17.142857f);
            }
            int index = 0;
            for (ushort i = 0; i < 20 + 1; ++i)
            {
                // The side triangles fan out from the apex: (0, i+1, i+2). For i=0 this is 0,1,2,
                // and for i=20 it is 0,21,22.
                indices[index] = 0;
                indices[index + 1] = (ushort)(i + 0 + 1);
                indices[index + 2] = (ushort)(i + 1 + 1);
                index += 3;
            }
            for (ushort i = 0; i < 20 - 1; ++i)
            {
                // The base cap fans out from ring vertex 1: (1, i+3, i+2). This covers the 21
                // distinct ring points 1 to 21 with 19 triangles.
                indices[index] = 1;
                indices[index + 2] = (ushort)(i + 1 + 1);
                indices[index + 1] = (ushort)(i + 2 + 1);
                index += 3;
            }

            mesh.myVertexData.myNrOfVertices = points.Length;
            mesh.myVertexData.myVertexBuffer = new VertexBuffer(Core.Instance.myDevice, new VertexDeclaration(VertexPosition.VertexElements), points.Length, BufferUsage.None);
            mesh.myVertexData.myVertexBuffer.SetData(points);
            mesh.myVertexData.myBinding = new VertexBufferBinding(mesh.myVertexData.myVertexBuffer, 0, 0);
            mesh.myIndexData.myNrOfIndices = index;
            mesh.myIndexData.myIndexBuffer = new IndexBuffer(Core.Instance.myDevice, IndexElementSize.SixteenBits, mesh.myIndexData.myNrOfIndices, BufferUsage.None);
            mesh.myIndexData.myIndexBuffer.SetData(indices);
            mesh.mySurfaces.Add(new Surface());

            mesh.mySurfaces[0].myNrOfTriangles = mesh.myIndexData.myNrOfIndices / 3;
            mesh.mySurfaces[0].myIndexCount = mesh.myIndexData.myNrOfIndices;
            mesh.mySurfaces[0].myMaterial = new Material();
            mesh.myEffect = aContentManager.Load<Effect>("shaders\\DeferredSpotLight");

            returnModel.myMesh = mesh;
            returnModel.myTransformationNode = new TransformationNode();
            myConeModel = returnModel;
            returnModel.myBoundingSphere.Radius = 1.03f;
            returnModel.myBoundingBox.Min = -new Vector3(1.03f, 1.03f, 1.03f);
            returnModel.myBoundingBox.Max = new Vector3(1.03f, 1.03f, +1.03f);
            return returnModel;
        }

        /// <summary>
        /// The box has its x and y extents at -1 and 1 and its z extent at -1 and 0, since the z
        /// loop stops before 1. The vertex number is 4*(x&gt;0) + 2*(y&gt;0) + (z==0). For example,
        /// vertex 5 is (1,-1,0) and vertex 6 is (1,1,-1).
        /// </summary>
        public static ModelNode CreateLightBox(ContentManager aContentManager)
        {
            myContentManager = aContentManager;
            ModelNode returnModel = new ModelNode();
            Model_Mesh mesh = new Model_Mesh();

            VertexPosition[] points = new VertexPosition[8];
            ushort[] indices = new ushort[6 * 6];

            int i = 0;
            for (int x = -1; x < 2; x += 2)
            {
                for (int y = -1; y < 2; y += 2)
                {
                    for (int z = -1; z < 1; z += 1)
                    {
                        points[i].Position = new Vector3(x, y, z);
                        i++;
                    }
                }
            }
            // Two triangles per face, in this order: x=-1 (0,1,2,3), z=-1 (0,2,6,4), x=1
            // (4,6,7,5), z=0 (1,3,5,7), y=1 (2,3,7,6), then y=-1 (0,1,5,4).
            indices[0] = 0;
            indices[1] = 1;
            indices[2] = 2;
            indices[3] = 1;
            indices[4] = 3;
            indices[5] = 2;
            indices[6] = 0;
            indices[7] = 2;
            indices[8] = 6;
            indices[9] = 0;
            indices[10] = 6;
            indices[11] = 4;
            indices[12] = 4;
            indices[13] = 6;
            indices[14] = 7;
            indices[15] = 4;
            indices[16] = 7;
            indices[17] = 5;
            indices[18] = 1;
            indices[19] = 5;
            indices[20] = 3;
            indices[21] = 7;
            indices[22] = 3;
            indices[23] = 5;
            indices[24] = 2;
            indices[25] = 3;
            indices[26] = 7;
            indices[27] = 2;
            indices[28] = 7;
            indices[29] = 6;
            indices[30] = 5;
            indices[31] = 1;
            indices[32] = 0;
            indices[33] = 0;
            indices[34] = 4;
            indices[35] = 5;

            mesh.myVertexData.myNrOfVertices = points.Length;
            mesh.myVertexData.myVertexBuffer = new VertexBuffer(Core.Instance.myDevice, new VertexDeclaration(VertexPosition.VertexElements), points.Length, BufferUsage.None);
            mesh.myVertexData.myVertexBuffer.SetData(points);
            mesh.myVertexData.myBinding = new VertexBufferBinding(mesh.myVertexData.myVertexBuffer, 0, 0);
            mesh.myIndexData.myNrOfIndices = 36;
            mesh.myIndexData.myIndexBuffer = new IndexBuffer(Core.Instance.myDevice, IndexElementSize.SixteenBits, mesh.myIndexData.myNrOfIndices, BufferUsage.None);
            mesh.myIndexData.myIndexBuffer.SetData(indices);
            mesh.mySurfaces.Add(new Surface());

            mesh.mySurfaces[0].myNrOfTriangles = mesh.myIndexData.myNrOfIndices / 3;
            mesh.mySurfaces[0].myIndexCount = mesh.myIndexData.myNrOfIndices;
            mesh.mySurfaces[0].myMaterial = new Material();
            mesh.myEffect = aContentManager.Load<Effect>("shaders\\DeferredBoxLight");

            returnModel.myMesh = mesh;
            returnModel.myTransformationNode = new TransformationNode();
            myBoxModel = returnModel;
            returnModel.myBoundingSphere.Radius = 1.41f;
            returnModel.myBoundingBox.Min = -Vector3.One;
            returnModel.myBoundingBox.Max = Vector3.One;
            return returnModel;
        }

        /// <summary>
        /// Each Get method builds its mesh on the first call using Core.Instance.myContent. That
        /// first call also sets myContentManager as a side effect.
        /// </summary>
        public static ModelNode GetVPLSphere()
        {
            if (myVPLSphereModel == null)
            {
                CreateVPLLightSphere(Core.Instance.myContent);
            }
            return myVPLSphereModel;
        }
        public static ModelNode GetSphere()
        {
            if (mySphereModel == null)
            {
                CreateLightSphere(Core.Instance.myContent);
            }
            return mySphereModel;
        }

        public static ModelNode GetCone()
        {
            if (myConeModel == null)
            {
                CreateLightCone(Core.Instance.myContent);
            }
            return myConeModel;
        }

        public static ModelNode GetHemiSphere()
        {
            if (myHemiSphereModel == null)
            {
                CreateLightHemiSphere(Core.Instance.myContent);
            }
            return myHemiSphereModel;
        }

        public static ModelNode GetBox()
        {
            if (myBoxModel == null)
            {
                CreateLightBox(Core.Instance.myContent);
            }
            return myBoxModel;
        }

        public static ModelNode CreateCoin()
        {
            var returnModel = new ModelNode();


            return returnModel;
        }

        /// <summary>
        /// Builds one terrain tile as a grid of (aTileSize+1)^2 vertices. The caller passes
        /// aTileEnd as start + size + 1, so the sampling loops cover exactly that many rows and
        /// columns. Heights and normals come from aHeightField, indexed with aTexture.Width as the
        /// row stride. Per-vertex texture blend weights come from the aTexture pixels.
        /// </summary>
        public static ModelNode CreateHeightFieldTileModels( HeightField aHeightField, Texture2D aTexture, Vector2 aTileStart, Vector2 aTileEnd, Vector2 aTileSize)
        {
            var returnModel = new ModelNode();

            var mesh = new Model_Mesh();

            // Copies the whole mask texture to the CPU for every tile built.
            Color[] heightData = new Color[ aTexture.Width * aTexture.Height ];
            aTexture.GetData(heightData);

            float tileSize = aHeightField.myTileSize;

            VertexPositionUvNormalTerrain[] points = new VertexPositionUvNormalTerrain[(int)((aTileSize.X + 1) * (aTileSize.Y + 1))];
            ushort[] indices = new ushort[(int)((aTileSize.X) * (aTileSize.Y) * 6)];
            
            //fill the buffers
            int pointId = 0;
            for (int y = (int)aTileStart.Y; y < (int)aTileEnd.Y; ++y)
            {
                for (int x = (int)aTileStart.X; x < (int)aTileEnd.X; ++x)
                {
                    float height = aHeightField.myHeightData[x + y * aTexture.Width];

                    // Positions are local to the tile: the first sample sits at x=0, z=0, and the
                    // grid spacing is the heightfield's myTileSize. The UVs, in contrast, use the
                    // sample's global position.
                    points[pointId].Position                  = new Vector3((x - (int)aTileStart.X) * tileSize, height, (y - (int)aTileStart.Y) * tileSize);
                    points[pointId].TextureCoordinate         = new Vector2((((float)x) / ((float)aTexture.Width)) * myUvScaleFactor, (((float)y) / ((float)aTexture.Height)) * myUvScaleFactor);
                    points[pointId].Normal                    = aHeightField.myVertexNormalData[x + y * aTexture.Width];
                    
                    // The mask is read with its rows flipped (Width-1-y). The flip uses Width,
                    // which matches the height only for a square mask.
                    Vector4 weights = heightData[x + ((aTexture.Width - 1 - y) ) * aTexture.Width].ToVector4();

                    // Packs the RGBA weights into one byte each, with R in the low byte. For
                    // example, (1, 0.5, 0, 0) gives 255 + (127<<8) = 32767.
                    points[pointId].TextureWeights = (uint)(weights.X * 255.0f) +
                                                            ((uint)(weights.Y * 255.0f) << 8) +
                                                            ((uint)(weights.Z * 255.0f) << 16) +
                                                            ((uint)(weights.W * 255.0f) << 24);
                    pointId++;
                }
            }
            int id = 0;
            for (int y = 0; y < (int)(aTileSize.Y ); ++y)
            {
                for (int x = 0; x < (int)(aTileSize.X ); ++x)
                {
                    // The row stride is aTileSize.X+1. With a size of 32, the stride is 33, and
                    // cell (0,0) yields triangles 0,1,33 and 1,34,33.
                    ushort topLeftPoint      = (ushort)(x + y * (int)(aTileSize.X + 1));
                    ushort topRightPoint     = (ushort)((x + 1) + y * (int)(aTileSize.X + 1));
                    ushort bottomLeftPoint   = (ushort)(x + (y + 1) * (int)(aTileSize.X + 1));
                    ushort bottomRightPoint  = (ushort)((x + 1) + (y + 1) * (int)(aTileSize.X + 1));

                    indices[id++] = topLeftPoint;
                    indices[id++] = topRightPoint;
                    indices[id++] = bottomLeftPoint;
                    indices[id++] = topRightPoint;
                    indices[id++] = bottomRightPoint;
                    indices[id++] = bottomLeftPoint;
                }
            }
            mesh.myVertexData.myNrOfVertices = points.Length;
            mesh.myVertexData.myVertexBuffer = new VertexBuffer(Core.Instance.myDevice, new VertexDeclaration(VertexPositionUvNormalTerrain.VertexElements), points.Length, BufferUsage.None);
            mesh.myVertexData.myVertexBuffer.SetData(points);
            mesh.myVertexData.myBinding = new VertexBufferBinding(mesh.myVertexData.myVertexBuffer, 0, 0);
            mesh.myIndexData.myNrOfIndices = indices.Length;
            // The indices are 16-bit, so (aTileSize.X+1)*(aTileSize.Y+1) must not exceed 65536. In
            // practice this means a size of at most 255 per side.
            mesh.myIndexData.myIndexBuffer = new IndexBuffer(Core.Instance.myDevice, IndexElementSize.SixteenBits, mesh.myIndexData.myNrOfIndices, BufferUsage.None);
            mesh.myIndexData.myIndexBuffer.SetData(indices);
            mesh.mySurfaces.Add(new Surface());

            mesh.mySurfaces[0].myNrOfTriangles = mesh.myIndexData.myNrOfIndices / 3;
            mesh.mySurfaces[0].myIndexCount = mesh.myIndexData.myNrOfIndices;
            mesh.mySurfaces[0].myMaterial = new Material();

            returnModel.myMesh = mesh;
            // The sphere is centred on the tile at height 0 with radius sqrt(3)*half-width, using
            // the X size only. For a size of 32 with a spacing of 1, the centre is (16,0,16) and
            // the radius is about 27.7.
            returnModel.myBoundingSphere = new BoundingSphere(new Vector3((aTileSize.X/2.0f) * tileSize, 0, (aTileSize.Y/2.0f) * tileSize), (float)Math.Sqrt( ( aTileSize.X / 2.0f) * tileSize * (( aTileSize.X / 2.0f) * tileSize) * 3.0f));
            returnModel.myTransformationNode = new TransformationNode();
            
            return returnModel;
        }

        /// <summary>
        /// Splits the mask into aTileAmount x aTileAmount tiles, stored row-major (index =
        /// row*aTileAmount + column). Every tile shares one terrain effect. Vertex positions are
        /// local to each tile, and no offset is set on the returned nodes here.
        /// </summary>
        public static ModelNode[] CreateHeightFieldModels(int aTileAmount, HeightField aHeightField, string aMaskFile)
        {
            Texture2D mask = Core.Instance.myContent.Load<Texture2D>(aMaskFile);

            Effect normalHeightTerrainEffect = Core.Instance.myContent.Load<Effect>("shaders\\VertexNormUvTerrrain_Shader");

            ModelNode[] nodes = new ModelNode[(int)(aTileAmount * aTileAmount)];
            
            Vector2 tileSize = default(Vector2);
            // Integer division. With a width of 257 and 4 tiles, each tile is 64 cells, and
            // samples beyond aTileAmount*64 are not covered. An aTileAmount of 0 throws
            // DivideByZeroException. Both sizes come from the width, so the mask is treated as
            // square.
            tileSize.X = (mask.Width - 1) / aTileAmount;
            tileSize.Y = (mask.Width - 1) / aTileAmount;

            Vector2 currentTile = default(Vector2);
            for (currentTile.Y = 0; currentTile.Y < aTileAmount; ++currentTile.Y)
            {
                for (currentTile.X = 0; currentTile.X < aTileAmount; ++currentTile.X)
                {
                    int currentIndex = (int)(currentTile.Y * aTileAmount + currentTile.X);

                    Vector2 tileStart = default(Vector2);
                    tileStart.X = tileSize.X * currentTile.X;
                    tileStart.Y = tileSize.Y * currentTile.Y;

                    Vector2 tileEnd = default(Vector2);
                    // The +1 makes neighbouring tiles share their border row and column. For
                    // example, tile column 1 spans samples 64 up to, but not including, 129.
                    tileEnd.X = tileStart.X + tileSize.X + 1;
                    tileEnd.Y = tileStart.Y + tileSize.Y + 1;

                    nodes[currentIndex] = CreateHeightFieldTileModels( aHeightField, mask, tileStart, tileEnd, tileSize);
                    nodes[currentIndex].myMesh.myEffect = normalHeightTerrainEffect;
                }
            }
            return nodes;
        }

        /// <summary>
        /// Loads a model while Model_Mesh.myHiddenModelMeshCounter temporarily holds this factory's
        /// own count. Meshes created during the load therefore continue this factory's numbering.
        /// Afterwards the advanced count is kept and the previous global value is restored. If Load
        /// throws, the swapped value stays in place. A repeated name is served from the content
        /// manager's cache without advancing the count.
        /// </summary>
        public static ModelNode_Wrapper LoadModel( string aModelName)
        {
            var previousMeshCount = Model_Mesh.myHiddenModelMeshCounter;

            Model_Mesh.myHiddenModelMeshCounter = myMeshCounter;

            var loadedModel = myContentManager.Load<ModelNode_Wrapper>(aModelName);
            loadedModel.myModelNode.LoadEffects();

            myMeshCounter   = Model_Mesh.myHiddenModelMeshCounter;
            Model_Mesh.myHiddenModelMeshCounter = previousMeshCount;

            return loadedModel;
        }
    }
}
