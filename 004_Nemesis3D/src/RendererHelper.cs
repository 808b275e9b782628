/*
 * Helpers for the renderer that cache GPU-side objects. EffectWrapper looks up an effect's
 * parameters by name once so callers can set them without string lookups, and EffectWrapperManager
 * hands out one wrapper per Effect object, creating it on first request, and can push a float to
 * every wrapped effect. DynamicVertexBufferManager keeps one dynamic vertex buffer per vertex
 * declaration and replaces it only when a request needs more vertices than it holds.
 */
namespace Nemesis3D
{
    using System.Collections.Generic;
    using Microsoft.Xna.Framework.Graphics;

    ///<summary>
    ///Caches the parameters of an effect.
    ///</summary>
    public class EffectWrapper
    {
        /// <summary>
        /// Leaves myEffect and every parameter field null.
        /// </summary>
        public EffectWrapper()
        {
        }

        public EffectWrapper(Effect aEffect)
        {
            // Lookups happen once here; in XNA a name the shader doesn't declare gives a null
            // field, so callers must check before setting it.
            myEffect = aEffect;
            //Constant effect parameters
            CameraPosition = myEffect.Parameters["CameraPosition"];
            ViewTransform = myEffect.Parameters["ViewTransform"];
            ProjectionTransform = myEffect.Parameters["ProjectionTransform"];
            FarPlane = myEffect.Parameters["FarPlane"];
            FallOffAngleStart = myEffect.Parameters["myFallOffAngleStart"];
            FallOffAngleEnd = myEffect.Parameters["myFallOffAngleEnd"];
            LightFallOffEndFactor = myEffect.Parameters["LightFallOffEndFactor"];
            LightFallOffConstant3 = myEffect.Parameters["LightFallOffConstant3"];
            LightDirection = myEffect.Parameters["LightDirection"];
            LightPosition = myEffect.Parameters["LightPosition"];
            LightColor = myEffect.Parameters["LightColor"];
            AmbientMap = myEffect.Parameters["AmbientEnviromentalMap"];
            EnviromentalMap = myEffect.Parameters["EnviromentalMap"];
            WorldTransform = myEffect.Parameters["WorldTransform"];
            CameraPosition = myEffect.Parameters["CameraPosition"];
            ViewTransform = myEffect.Parameters["ViewTransform"];
            ProjectionTransform = myEffect.Parameters["ProjectionTransform"];
            FarPlane = myEffect.Parameters["FarPlane"];
            ColorMap = myEffect.Parameters["ColorMap"];
            NormalMap = myEffect.Parameters["NormalMap"];
            ColorTint = myEffect.Parameters["ColorTint"];
            Tint = myEffect.Parameters["Tint"];
            SubstanceTint = myEffect.Parameters["SubstanceTint"];
            CubeSize = myEffect.Parameters["cubeSize"];
            CubeCenter = myEffect.Parameters["cubeCenter"];
            RealCubeCenter = myEffect.Parameters["realCubeCenter"];
            DepthTarget = myEffect.Parameters["depthTextureMap"];
            SkyMap = myEffect.Parameters["SkyMap"];
            SHCoeffs = myEffect.Parameters["SHCoeffs"];
            UnpackedSHCoeffs = myEffect.Parameters["UnpackedSHCoeffs"];
            // Fixed at seven slots, filled from SHLut0 through SHLut6 in index order.
            SHGrids = new EffectParameter[7];
            SHGrids[0] = myEffect.Parameters["SHLut0"];
            SHGrids[1] = myEffect.Parameters["SHLut1"];
            SHGrids[2] = myEffect.Parameters["SHLut2"];
            SHGrids[3] = myEffect.Parameters["SHLut3"];
            SHGrids[4] = myEffect.Parameters["SHLut4"];
            SHGrids[5] = myEffect.Parameters["SHLut5"];
            SHGrids[6] = myEffect.Parameters["SHLut6"];

            SHBase = myEffect.Parameters["SHBase"];
            SHScale = myEffect.Parameters["SHScale"];
            SHRes = myEffect.Parameters["SHRes"];
        }

        #region Data Members
        
        /// <summary>
        /// The effect the parameters were read from; EffectWrapperManager matches wrappers against
        /// it.
        /// </summary>
        public Effect myEffect;
        #region Effect Wrappers

        public EffectParameter CameraPosition;
        public EffectParameter ViewTransform;
        public EffectParameter ProjectionTransform;
        public EffectParameter FarPlane;
       
        public EffectParameter FallOffAngleStart;
        public EffectParameter FallOffAngleEnd;
        public EffectParameter LightFallOffEndFactor;
        public EffectParameter LightFallOffConstant3;
        
        public EffectParameter LightDirection;
        public EffectParameter LightPosition;
        public EffectParameter LightColor;

        public EffectParameter SkyMap;
        
        public EffectParameter AmbientMap;
        public EffectParameter EnviromentalMap;

        public EffectParameter WorldTransform;

        public EffectParameter ColorMap;
        public EffectParameter NormalMap;

        public EffectParameter ColorTint;
        public EffectParameter Tint;
        public EffectParameter SubstanceTint;

        public EffectParameter CubeSize;
        public EffectParameter CubeCenter;
        public EffectParameter RealCubeCenter;

        public EffectParameter DepthTarget;

        public EffectParameter SHCoeffs;
        public EffectParameter UnpackedSHCoeffs;

        public EffectParameter[] SHGrids;

        public EffectParameter SHBase;
        public EffectParameter SHScale;
        public EffectParameter SHRes;
        #endregion 
        #endregion
    }

    /// <summary>
    /// A collection of EffectWrappers
    /// </summary>
    public class EffectWrapperManager
    {
        /// <summary>
        /// Linear search by reference equality on the Effect object, so the same effect always
        /// returns the same cached wrapper; on a miss a new wrapper is built, its parameters looked
        /// up, and it is stored for later calls.
        /// </summary>
        public EffectWrapper GetWrapper(Effect aEffect)
        {
            for (int i = 0; i < myEffectWrappers.Count; ++i)
            {
                if (myEffectWrappers[i].myEffect == aEffect)
                {
                    return myEffectWrappers[i];
                }
            }

            EffectWrapper returnValue = new EffectWrapper(aEffect);
            myEffectWrappers.Add(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Sets a float parameter on every wrapped effect
        /// </summary>
        public void SetFloat(string aIdentifier, float aFloat)
        {
            // Looks the parameter up by name on each call; every wrapped effect must declare
            // aIdentifier.
            for (int i = 0; i < myEffectWrappers.Count; ++i)
            {
                myEffectWrappers[i].myEffect.Parameters[aIdentifier].SetValue(aFloat);
            }
        }

        /// <summary>
        /// Within this class only GetWrapper adds to it.
        /// </summary>
        public List<EffectWrapper> myEffectWrappers = new List<EffectWrapper>();
    }

    /// <summary>
    /// Holds a dynamic vertex buffer and its binding
    /// </summary>
    public class DynamicVertexBufferWrapper
    {
        public DynamicVertexBufferWrapper()
        {
        }


        #region Data Members

        /// <summary>
        /// Replaced by DynamicVertexBufferManager when it grows; hold the wrapper, not the buffer,
        /// to always see the current one.
        /// </summary>
        public DynamicVertexBuffer myBuffer;
        /// <summary>
        /// Rebuilt together with myBuffer so it always refers to it, starting at vertex offset 0.
        /// </summary>
        public VertexBufferBinding myBinding;

        #endregion

    }

    /// <summary>
    /// Keeps one dynamic vertex buffer per vertex declaration
    /// </summary>
    public class DynamicVertexBufferManager
    {
        #region Data Members

        /// <summary>
        /// Keyed by VertexDeclaration, so one buffer per vertex format is shared by all callers.
        /// </summary>
        private Dictionary<VertexDeclaration, DynamicVertexBufferWrapper> myBuffers = new Dictionary<VertexDeclaration, DynamicVertexBufferWrapper>();

        #endregion

        /// <summary>
        /// Reuses the stored buffer when it already holds at least aElementCount vertices,
        /// otherwise replaces it at exactly that size. E.g. a 100-vertex buffer serves a request
        /// for 80 unchanged, while a request for 150 disposes it and creates a 150-vertex one, so
        /// buffers only grow.
        /// </summary>
        public DynamicVertexBufferWrapper GetVertexBuffer(VertexDeclaration aVertexType, int aElementCount)
        {
            DynamicVertexBufferWrapper returnValue;
            bool aResult = myBuffers.TryGetValue(aVertexType, out returnValue);

            if (!aResult || aElementCount > returnValue.myBuffer.VertexCount)
            {
                // An existing wrapper keeps its identity: its old buffer is disposed and new ones
                // assigned, so callers holding the wrapper see the new buffer.
                if (returnValue != null)
                {
                    returnValue.myBuffer.Dispose();
                }
                else
                {
                    returnValue = new DynamicVertexBufferWrapper();
                }

                // Needs Core.Instance.myDevice to exist; WriteOnly means the CPU writes the data
                // but doesn't read it back.
                returnValue.myBuffer = new DynamicVertexBuffer(Core.Instance.myDevice, aVertexType, aElementCount, BufferUsage.WriteOnly);
                returnValue.myBinding = new VertexBufferBinding(returnValue.myBuffer, 0, 1);
                myBuffers[aVertexType] = returnValue;
            }

            return returnValue;
        }
    }
}
