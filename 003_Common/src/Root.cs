using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using Common.Triggers;

namespace Common
{
    /// <summary>
    /// Process-wide singleton. Instance returns null until CreateInstance has run.
    /// </summary>
    public class Root
    {
        private static Root ourInstance;

        #region Time
        /// The size of the frame clock in seconds
        ///
        public float myFrameTime = 0.02f;

        /// The lowest level clock from XNA in seconds
        ///
        public float myCurrentClockTime;

        /// The current geam time used when time is frozen,
        /// in milliseconds
        ///
        public float myCurrentGameTimeInTimeScaleMode;

        /// The current time in seconds
        ///
        public float myCurrentTime;

        /// Current frame counter, for falling behind and skipping frames
        ///
        public int myCurrentFrame;
        public int myCurrentFurthestFrame;
        #endregion

        #region Memory

        /// The running estimate of memory usage
		public int myCurrentNativeMemoryGuess;

        /// The total memory consumed by render targets. This includes textures.
		public int myCurrentNativeRenderTargetMemoryGuess;

        /// The total memory consumed by vertex buffers
		public int myCurrentNativeVertexBuffersMemoryGuess;

        /// The total memory consumed by index buffers
		public int myCurrentNativeIndexBuffersMemoryGuess;

        /// The total memory consumed by textures
        public int myCurrentNativeTextureMemoryGuess;

        /// The total memory consumed by cube textures
        /// Unimplemented
        public int myCurrentNativeTextureCubeMemoryGuess;

        /// The total memory consumed by shadow render targets
        public int myCurrentNativeShadowRenderTargetMemoryGuess;

        /// The total memory consumed by GUI icons
        /// Unimplemented
        public int myCurrentNativeGuiTextureMemoryGuess;

        private List<Texture2D> myTextureList = new List<Texture2D>();
        private List<TextureCube> myTextureCubeList = new List<TextureCube>();

        public void AddTexture(Texture2D aTexture)
        {
        }

        public void AddGuiTexture(Texture2D aTexture)
        {
        }

        public void AddCubeTexture(TextureCube aTexture)
        {
        }

        /// <summary>
        /// Estimate in bytes is vertex count × stride. For example, 1000 vertices of stride 32 give
        /// 32000. The counters are int and unchecked, so very large totals wrap.
        /// </summary>
        public void AddVertexBufferTexture(VertexBuffer aBuffer)
        {
            int aNativeSize = aBuffer.VertexCount * aBuffer.VertexDeclaration.VertexStride;
            myCurrentNativeMemoryGuess += aNativeSize;
            myCurrentNativeVertexBuffersMemoryGuess += aNativeSize;
        }

        /// <summary>
        /// Counts 2 bytes per 16-bit index, otherwise 4. For example, 3000 16-bit indices give
        /// 6000.
        /// </summary>
        public void AddIndexBufferTexture(IndexBuffer aBuffer)
        {
            int aSize = 4;
            if(aBuffer.IndexElementSize == IndexElementSize.SixteenBits)
            {
                aSize = 2;
            }
            int aNativeSize = aBuffer.IndexCount * aSize;
            myCurrentNativeMemoryGuess += aNativeSize;
            myCurrentNativeIndexBuffersMemoryGuess += aNativeSize;
        }

        /// <summary>
        /// Assumes 4 bytes per pixel with no mip levels. For example, 1280 × 720 gives 3686400.
        /// </summary>
        public void AddRendertarget(Texture2D aTexture) 
        {
            int aNativeSize = aTexture.Width * aTexture.Height * 4;
            myCurrentNativeMemoryGuess  += aNativeSize;
            myCurrentNativeRenderTargetMemoryGuess += aNativeSize;
        }
        /// <summary>
        /// aMult replaces the fixed 4 bytes per pixel.
        /// </summary>
        public void AddRendertarget(Texture2D aTexture, int aMult)
        {
            int aNativeSize = aTexture.Width * aTexture.Height * aMult;
            myCurrentNativeMemoryGuess += aNativeSize;
            myCurrentNativeRenderTargetMemoryGuess += aNativeSize;
        }
        /// <summary>
        /// Shadow targets are counted in their own total and in the overall total.
        /// </summary>
        public void ShadowAddRendertarget(Texture2D aTexture, int aMultiplier)
        {
            int aNativeSize = aTexture.Width * aTexture.Height * aMultiplier;
            myCurrentNativeMemoryGuess += aNativeSize;
            myCurrentNativeShadowRenderTargetMemoryGuess += aNativeSize;
        }
        #endregion

        public bool myIsResetingFlag = false;
        
        /// Reset internal clock, required for some of the tips features
        ///
        public void ResetTime()
        {
            myCurrentFrame = 0;      
        }
    
        private Root(ContentManager aContentManager)
        {
            myContentManager = aContentManager;
        }

        /// <summary>
        /// Only the first call creates the instance. Later calls keep the first ContentManager.
        /// </summary>
        public static void CreateInstance(ContentManager aContentManager)
        {
            if (ourInstance == null)
            {
                ourInstance = new Root(aContentManager );
            }
        }

        public static Root Instance
        {
            get 
            {
                return ourInstance; 
            }
        }

        /// Shutdown
        ///
        public static void ShutDown()
        {
            
        }

        public ContentManager myContentManager;

        public AreaTriggerContainer myAreaTriggerContainer = new AreaTriggerContainer();
        public DataTriggerContainer myDataTriggerContainer = new DataTriggerContainer();
        public TimeTriggerContainer myTimeTriggerContainer = new TimeTriggerContainer();
        public TriggerDictionary myTriggerDictionary = new TriggerDictionary();

    }
}
