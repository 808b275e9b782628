/*
 * Plain data classes describing particle emitters and materials, with attributes that shape how
 * the XNA content serializer reads and writes them. For bounds, ParticleEmittorData works out a
 * local sphere or box from its spawn corners, its velocity range, the particle gravity and the
 * lifespan. ParticleEmittorWrapper shifts that result by its own position, and ParticleSystemData
 * merges the results of all its wrappers into one shape. The material classes hold flags and
 * texture lists, and their constructors seed default texture entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Nemesis3DCommon
{   
    //This is barebones, feel free to add more or remove things!
    public class ParticleData
    {
        public Texture2D myTexture;

        public string myTextureName;

        public float LifeSpan;

        public float LifeSpanVariation;

        public float MinRotation;

        public float MaxRotation;

        /// <summary>
        /// The blend state object is not serialized directly; the private string property below
        /// takes its place under the element name "BlendState".
        /// </summary>
        [ContentSerializerIgnore]
        public BlendState BlendState = BlendState.NonPremultiplied;

        [ContentSerializer(ElementName = "BlendState")]
        private string BlendStateSerializationHelper
        {
            // Removes the "BlendState." prefix from the state's name, so the predefined additive
            // state is written as "Additive".
            get { return BlendState.Name.Replace("BlendState.", string.Empty); }
            set
            {
                // Reading accepts only these three names, and any other string throws an
                // ArgumentException.
                switch (value)
                {
                    case "AlphaBlend":
                        BlendState = BlendState.AlphaBlend;
                        break;
                    case "Additive":
                        BlendState = BlendState.Additive;
                        break;
                    case "NonPremultiplied":
                        BlendState = BlendState.NonPremultiplied;
                        break;
                    default:
                        throw new ArgumentException("Unknown blend state " + value);
                }
            }
        }

        public float mySpeedStretchFactor;

        public Vector3 Gravity = Vector3.Zero;

        public Color StartColor = Color.White;

        public Color EndColor = Color.White;

        public Color MinColor = Color.White;

        public Color MaxColor = Color.White;

        public float myHDRMultiplier = 1.0f;

        public float MinStartSize = 100;

        public float MaxStartSize = 100;

        public float MinEndSize = 100;

        public float MaxEndSize = 100;

        public float EndVelocity = 1;
    }

    public class ParticleEmittorWrapper
    {
        public ParticleEmittorData myEmittor = new ParticleEmittorData();

        public Vector3 myPosition = Vector3.Zero;

        public Vector3 myLookAtPosition = new Vector3(0.0f, 0.0f, -1.0f);

        public BoundingSphere GetBoundingSphere()
        {
            // Only the center moves by the wrapper position; the radius is kept as is. The emitter
            // sphere is computed twice here, once for each part.
            return new BoundingSphere(myPosition + myEmittor.GetBoundingSphere().Center, myEmittor.GetBoundingSphere().Radius);
        }

        public BoundingBox GetBoundingBox()
        {
            var box = myEmittor.GetBoundingBox();

            // Moving both corners by the same vector translates the box without changing its size.
            box.Max += myPosition;
            box.Min += myPosition;

            return box;
        }
    }

    public class ParticleSystemData
    {
        public List<ParticleEmittorWrapper> myParticleEmittors = new List<ParticleEmittorWrapper>();

        public BoundingSphere GetBoundingSphere()
        {
            // The list must hold at least one emitter, because indexing an empty list at 0 throws.
            // The first sphere is the starting value and each later one is merged into it.
            var sphere = myParticleEmittors[0].GetBoundingSphere();

            for (int i = 1; i < myParticleEmittors.Count; i++)
            {
                sphere = BoundingSphere.CreateMerged(sphere, myParticleEmittors[i].GetBoundingSphere());
            }

            return sphere;
        }

        public BoundingBox GetBoundingBox()
        {
            // Same pattern as the sphere: this needs a non-empty list, starts from the first box
            // and merges in the rest.
            var box = myParticleEmittors[0].GetBoundingBox();

            for (int i = 1; i < myParticleEmittors.Count; i++)
            {
                
                box = BoundingBox.CreateMerged(box, myParticleEmittors[i].GetBoundingBox());
            }

            return box;
        }
    }

    public class ParticleSystemDataWrapper
    {
        public Vector3 myPosition;

        public Vector3 myLookAtPosition;

        public string myParticleEmittorName;
    }

    public class ParticleSystemDataWrapperList
    {
        public List<ParticleSystemDataWrapper> myEmittors;
    }

    public class ParticleEmittorData
    {
        public Vector3 myRotationSpeed;

        public float myEmittorLifeTime;

        public float myEmittorStartTime;

        public bool myIsObjectSpaceFlag;

        public ParticleData myParticleData = new ParticleData();

        public string myName = "Emittor";

        public Vector3 mySpawnMinCorner = Vector3.Zero;

        public Vector3 mySpawnMaxCorner = Vector3.Zero;

        public Vector3 myMinVelocity = Vector3.Up;

        public Vector3 myMaxVelocity = Vector3.Up;

        public float myVelocityTransferRate = 1.0f;

        public float myEmissionsPerSecond = 1.0f;

        public BoundingSphere GetBoundingSphere()
        {
            var sphere = new BoundingSphere();

            float radius;

            // Gravity is subtracted from each velocity, and the result is scaled by LifeSpan to
            // give a travel distance. For example, a velocity of (0,1,0) with zero gravity and
            // LifeSpan 2 gives 2.
            var maxVelocity = myMaxVelocity - myParticleData.Gravity;
            
            radius = Math.Max(maxVelocity.Length() * myParticleData.LifeSpan,
                (myMinVelocity - myParticleData.Gravity).Length() * myParticleData.LifeSpan);

            // Adds the length of the spawn corner farthest from the origin. A corner at (3,0,4)
            // adds 5, giving a radius of 7 in the example above.
            radius += Math.Max(mySpawnMaxCorner.Length(), mySpawnMinCorner.Length());

            sphere.Radius = radius;
            // The center is the midpoint of the spawn corners, while the radius above measures the
            // corners from the origin.
            sphere.Center = (mySpawnMaxCorner + mySpawnMinCorner) / 2.0f;

            return sphere;
        }

        public BoundingBox GetBoundingBox()
        {
            // These are the offsets reached over the lifespan at the two velocity extremes, with
            // gravity subtracted just as in the sphere.
            var maxParticlePos = ((myMaxVelocity - myParticleData.Gravity)*myParticleData.LifeSpan);
            var minParticlePos = ((myMinVelocity - myParticleData.Gravity) * myParticleData.LifeSpan);

            // Taking the componentwise max and min means it does not matter which velocity is
            // larger on each axis.
            var max = Vector3.Max(maxParticlePos, minParticlePos);
            var min = Vector3.Min(maxParticlePos, minParticlePos);

            // Including zero keeps the spawn region itself inside the box. For velocities (0,1,0)
            // and (0,2,0), LifeSpan 1 and zero gravity, this gives min (0,0,0) and max (0,2,0).
            // With spawn corners (-1,0,-1) and (1,0,1), the box runs from (-1,0,-1) to (1,2,1).
            min = Vector3.Min(min, Vector3.Zero);
            max = Vector3.Max(max, Vector3.Zero);

            var box = new BoundingBox();

            box.Max = mySpawnMaxCorner + max;
            box.Min = mySpawnMinCorner + min;

            return box;
        }
    }

    public class VPL
    {
        public int myLastRenderFrame = -1;
        public Vector3 myPosition;
        public Vector3 myDirection;
        public Vector3 myColor;
        public Matrix myToWorldMatrix;
        public float myCutOffValue;
        public BoundingSphere myCurrentSphere;
    }

    public class TextureWrapper
    {
        public string myID;
        public string myName;

        public TextureWrapper(string aID, string aName)
        {
            myID = aID;
            myName = aName;
        }

        /// <summary>
        /// The default entry is a "ColorMap" texture with a relative file path. The blend and
        /// material constructors below use this to seed their first texture.
        /// </summary>
        public TextureWrapper()
        {
            myID = "ColorMap";
            myName = @"..\..\..\..\Textures\Plasma1.jpg";
        }
    }

    public class ParameterWrapper
    {
        public string myID;
        public Vector4 myData;
    }

    public class OpaqueBlend
    {
        public Vector3 myOffset;
        public List<TextureWrapper> myTextures;

        public OpaqueBlend()
        {
            myOffset = Vector3.Zero;
            myTextures = new List<TextureWrapper>();
            // Each new opaque blend starts with exactly one default texture.
            myTextures.Add(new TextureWrapper());
        }
    }

    public class TransparenttBlend
    {
        public Vector3 myOffset;
        public bool myUseMulBlendFlag;
        public bool myUseAddBlendFlag;
        public TextureWrapper myTexture;

        public TransparenttBlend()
        {
            myOffset = Vector3.Zero;
            // Each new transparent blend starts with its own default texture rather than null.
            myTexture = new TextureWrapper();
        }
    }

    public class TransparentMaterialData
    {
        public bool myAddReflectionFlag;
        public int myBlendMode;
        public float myCurveLength;
        public bool myUseCurvesFlag;


        public List<TransparenttBlend> myBlendList = new List<TransparenttBlend>();
        public List<TextureWrapper> myTextures = new List<TextureWrapper>();
        public Vector3 myBaseOffset = Vector3.Zero;
        public float myExtrudeAmount = 0.01f;
        public string myTechnique = "Transparent";
        public string myInstancedTechnique = "TransparentInstanced";

        public TransparentMaterialData()
        {
            // A new transparent material starts with one default "ColorMap" texture in its list.
            myTextures.Add(new TextureWrapper());
        }
    }

    public class OpaqueMaterialData
    {
        public string myTechnique;
        public string myInstancedTechnique;
        public bool myUseMulBlendFlag;
        public bool myUseAddBlendFlag;
        public bool myBlendAlbedoFlag;
        public bool myBlendNormalFlag;
        public bool myBlendSpecFlag;
        public bool myHasAlphaFlag;

        public float myCurveLength;
        public bool myUseCurvesFlag;

        public List<OpaqueBlend> myBlendList = new List<OpaqueBlend>();

        public Vector3 myBaseOffset = Vector3.Zero;

        public List<TextureWrapper> myTextures = new List<TextureWrapper>();

        /// <summary>
        /// This constructor leaves myTextures empty and the technique names null.
        /// </summary>
        public OpaqueMaterialData()
        {

        }

        public OpaqueMaterialData(string aFirstTexture, string aSecondTexture)
        {
            // The first entry keeps the "ColorMap" ID from the default TextureWrapper and only
            // takes the given name. The second entry is relabelled "NormalMap".
            myTextures.Add(new TextureWrapper());
            myTextures[0].myName = aFirstTexture;
            myTextures.Add(new TextureWrapper());
            myTextures[1].myID = "NormalMap";
            myTextures[1].myName = aSecondTexture;
        }
    }

    public class SpecialMaterialData
    {
        /// <summary>
        /// These private fields have no initializers, so they stay null in a new instance.
        /// </summary>
        List<TextureWrapper> myTextures;
        List<ParameterWrapper> myParameters;
        public string myTechnique;
        public string myInstancedTechnique;
        bool myIsOpaqueFlag;
    }

    public enum LightType { POINT_LIGHT, DIRECTIONAL_LIGHT, SPOT_LIGHT, HEMISPHERE_LIGHT, BOX_LIGHT };

    public class MaterialData
    {
        public bool myHasSpecialPass;
        /// <summary>
        /// Only the opaque pass is on by default, yet all three material references start out null
        /// until they are assigned.
        /// </summary>
        public bool myHasOpaquePass = true;
        public bool myHasTransparentPass;
        public bool myIsDecal;
        public int myDecalType;

        public OpaqueMaterialData myOpaqueMaterial;
        public TransparentMaterialData myTransparentMaterial;
        public SpecialMaterialData mySpecialMaterial;
    }
}
