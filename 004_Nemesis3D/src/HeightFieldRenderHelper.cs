/*
 * Splits a height field into 8×8 model parts laid out on a grid, loads four terrain textures and
 * binds them to the effect of part 0. The constructor builds instances before textures because
 * InitTextures reaches into part 0. Connect adds every part to a Scene and remembers it;
 * Disconnect removes them from that scene, so it needs a prior Connect. Update and Render do
 * nothing and return true.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Common;

namespace Nemesis3D
{
    public class HeightFieldRenderHelper : SceneHelper
    {
        //Should only have a few of these at any time,
        //Could allow for free creation/destruction, but skipping for now
        Texture2D mySandTexture;
        Texture2D myErosionTexture;
        Texture2D myVegetationTexture;
        Texture2D myRockTexture;
        Instance[] myHeightFieldParts;

        public HeightFieldRenderHelper(HeightFieldRenderInitStruct aInitStruct)
        {
            InitInstances(aInitStruct);
            InitTextures(aInitStruct);
        }
        Scene myScene;
        public void Connect(Scene aScene)
        {
            myScene = aScene;
            for (int i = 0; i < myHeightFieldParts.Length; i++)
            {
                myScene.AddInstance(myHeightFieldParts[i],true);
            }
        }
        public void Disconnect()
        {
            for (int i = 0; i < myHeightFieldParts.Length; i++)
            {
                myScene.RemoveInstance(myHeightFieldParts[i]);
            }
            myScene = null;
        }

        private void InitTextures(HeightFieldRenderInitStruct aInitStruct)
        {
            //Loaded by default manager
            mySandTexture = Core.Instance.myContent.Load<Texture2D>(aInitStruct.mySandTexture);
            myErosionTexture = Core.Instance.myContent.Load<Texture2D>(aInitStruct.myErosionTexture);
            myVegetationTexture = Core.Instance.myContent.Load<Texture2D>(aInitStruct.myVegetationTexture);
            myRockTexture = Core.Instance.myContent.Load<Texture2D>(aInitStruct.myRockTexture);

            //The parts share one effect, so only the first part is set up
            myHeightFieldParts[0].myHierarachy.myModelNode.myMesh.myEffect.Parameters["SandTextureMap"].SetValue(mySandTexture);
            myHeightFieldParts[0].myHierarachy.myModelNode.myMesh.myEffect.Parameters["RockTextureMap"].SetValue(myRockTexture);
            myHeightFieldParts[0].myHierarachy.myModelNode.myMesh.myEffect.Parameters["VegetationTextureMap"].SetValue(myVegetationTexture);
            myHeightFieldParts[0].myHierarachy.myModelNode.myMesh.myEffect.Parameters["ErosionTextureMap"].SetValue(myErosionTexture);
        }

        private void InitInstances(HeightFieldRenderInitStruct aInitStruct)
        {
            ModelNode[]  x = ModelFactory.CreateHeightFieldModels(8,aInitStruct.myHeightField,aInitStruct.myMaskFile);
            myHeightFieldParts = new Instance[64];
            for (int y = 0; y < 8; y++)
            {
                for (int z = 0; z < 8; z++)
                {
                    // Part index is y*8+z, and each part spans 64 tiles, offset along x by z and
                    // along world z by y. With tile size 2, part (y=1, z=3) is index 11 at (384,
                    // 0, 128).
                    myHeightFieldParts[y*8 + z]  = new Instance(x[y*8+z],Matrix.CreateTranslation(new Vector3(z*64*aInitStruct.myHeightField.myTileSize,0,y*64*aInitStruct.myHeightField.myTileSize)),"boring",null);
                }
            }
        }

        public bool Update()
        {
            return true;
        }
        public bool Render()
        {
            return true;
        }
    }
}
