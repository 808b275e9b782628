using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Nemesis3D.Shadows;

namespace Nemesis3D
{
    /// <summary>
    /// The core class of the library
    /// </summary>
    public class Core
    {
        /// <summary>
        /// Represents the available graphics levels in the engine.
        /// </summary>
        public enum GraphicsLevel
        {
            /// <summary>
            /// The order of these members is relied on: CreateInstance casts an int to this enum,
            /// so 0 is Low and 4 is Ultra.
            /// </summary>
            Low,
            Medium,
            High,
            VeryHigh,
            Ultra
        }

        /// <summary>
        /// Null until CreateInstance runs. Instance returns this field without creating it.
        /// </summary>
        private static Core ourInstance;

        /// <summary>
        /// Signifies whether or not a change in resolution has been queued up, waiting for a suitable time to execute.
        /// </summary>
        public bool myResolutionChange;

        /// <summary>
        /// Signifies whether or a change in total refurbishment of graphic settings has been queued up, waiting for a suitable time to execute.
        /// Preferably on next frame so we dont mess with frame data since we are running in a render thread.
        /// </summary>
        public bool myGFXSettingChange;

        /// <summary>
        /// extra information for resolution change.
        /// </summary>
        public int PreferredBackBufferWidth;

        /// <summary>
        /// extra information for resolution change.
        /// </summary>
        public int PreferredBackBufferHeight;

        /// <summary>
        /// extra information for resolution change.
        /// </summary>
        public bool IsFullScreen;

        /// <summary>
        /// extra information for resolution change.
        /// </summary>
        public bool SynchronizeWithVerticalRetrace;

        /// <summary>
        /// The current game's <see cref="T:Microsoft.Xna.Framework.Graphics.GraphicsDevice"/>.
        /// </summary>
        public GraphicsDevice myDevice;

        /// <summary>
        /// The game's <see cref="T:Microsoft.Xna.Framework.Content.ContentManager"/>.
        /// </summary>
        public ContentManager myContent;

        /// <summary>
        /// Size of the game <see cref="T:Microsoft.Xna.Framework.Graphics.Viewport"/>.
        /// </summary>
        public Viewport myDefaultViewPort;

        /// <summary>
        /// Indicates the game's <see cref="T:Nemesis3D.Renderer">renderer</see> that will be used for rendering in the render thread.
        /// </summary>
        public RendererThread2 myRenderer;

        /// <summary>
        /// Indicates the game's <see cref="T:Nemesis3D.Renderer">renderer</see> that will be used for rendering in the logic thread.
        /// </summary>
        public Renderer_Logic myLogicRenderer;

        /// <summary>
        /// The current game's <see cref="T:Nemesis3D.Stats"/>.
        /// </summary>
        public Stats myStats;

        /// <summary>
        /// A randomizer set for the game.
        /// </summary>
        public Random myRandom;

        /// <summary>
        /// Indicates the current game's <see cref="T:Nemesis3D.EffectWrapperManager"/>.
        /// </summary>
        public EffectWrapperManager myEffectManager;

        /// <summary>
        /// Indicates the current game's <see cref="T:Nemesis3D.DynamicVertexBufferManager"/>.
        /// </summary>
        public DynamicVertexBufferManager myDynamicVertexManager;
        

        /// <summary>
        /// Indicates which scene is currently in use.
        /// </summary>
        public Scene myCurrentScene;

        /// <summary>
        /// Indicates the global level of graphics to be used. This is used to determine whether to load low-end of high-end versions
        /// of certain assets, as well as to determine which effect versions to load.
        /// </summary>
        public GraphicsLevel myGraphicsLevel = GraphicsLevel.VeryHigh;

        /// <summary>
        /// Internal use. Bounce target internal setup.
        /// </summary>
        public ShadowBounceTargetWrapper myBounceTargetWrapper;

        /// <summary>
        /// Synchronization
        /// </summary>
        public bool IsReseting = false;

        /// <summary>
        /// Synchronization
        /// </summary>
        public bool IsLogicThreadFinished = false;

        /// <summary>
        /// Synchronization
        /// </summary>
        public bool IsLogicThreadAllowedToStart = true;

        /// <summary>
        /// Synchronization
        /// </summary>
        public bool IsRenderThreadFinished = true;

        /// <summary>
        /// Synchronization
        /// </summary>
        public bool IsRenderThreadAllowedToStart = false;

        /// <summary>
        /// Synchronization
        /// </summary>
        public void RenderFinished()
        {
            // The thread marks itself done and drops its own start permission, so it stays idle
            // until SyncFinished grants it again.
            IsRenderThreadAllowedToStart = false;
            IsRenderThreadFinished = true;
        }

        /// <summary>
        /// Synchronization
        /// </summary>
        public void LogicFinished()
        {
            IsLogicThreadAllowedToStart = false;
            IsLogicThreadFinished = true;
        }

        /// <summary>
        /// Synchronization
        /// </summary>
        public void SyncFinished()
        {
            // Finished flags are cleared before start is granted, so IsOkToSync reports false
            // until both threads call their Finished methods again.
            IsLogicThreadFinished = false;
            IsRenderThreadFinished = false;

            IsLogicThreadAllowedToStart = true;
            IsRenderThreadAllowedToStart = true;
        }

        /// <summary>
        /// Synchronization
        /// </summary>
        public bool IsOkToSync()
        {
            // Syncing needs both threads done. With the initial field values the render thread
            // already counts as done, so the first sync waits only on LogicFinished.
            if (IsLogicThreadFinished == false) return false;
            if (IsRenderThreadFinished == false) return false;

            return true;
        }

        /// <summary>
        /// Workaround for breaking the auto-exposure property, seeing as it has a constant value.
        /// This will refresh the auto-exposure value in the current <see cref="T:EffectWrapperManager"/> 's <see cref="T:PostProcess_BasicScene">post process effect.</see>
        /// </summary>
        /// <param name="aAutoExposure">Auto exposure value</param>
        public void SetAutoExposure(float aAutoExposure)
        {
            // Needs CreateInstance to have run, since it reaches through myRenderer.
            myRenderer.myPostProcess.myFullScreenEffect.Parameters["AutoExposureAdjustment"].SetValue(aAutoExposure);
        }


        public bool myUsingGiFlag = true;


        /// <summary>
        /// Constructor 
        /// </summary>
        private Core()
        {
        }

        /// <summary>
        /// Only the first call builds the singleton. Later calls return without using their
        /// arguments.
        /// </summary>
        public static void CreateInstance(
            GraphicsDevice aDevice,
            ContentManager aContent,
            int aGraphichsLevel)
        {
            if (ourInstance == null)
            {
                ourInstance = new Core();

                // The cast does no range check, so values outside 0 to 4 are stored as unnamed
                // levels.
                ourInstance.myGraphicsLevel = (GraphicsLevel)aGraphichsLevel;


                ourInstance.myDevice = aDevice;
                ourInstance.myContent = aContent;
                // Viewport is a struct, so this keeps the viewport as it was at creation and does
                // not follow later device changes.
                ourInstance.myDefaultViewPort = aDevice.Viewport;
                ourInstance.myStats = new Stats();
                ourInstance.myRandom = new Random();
                ourInstance.myEffectManager = new EffectWrapperManager();
                ourInstance.myDynamicVertexManager = new DynamicVertexBufferManager();

                // Both renderers are constructed before either Init runs, and the logic renderer
                // is initialised first.
                ourInstance.myLogicRenderer = new Renderer_Logic();
                
                ourInstance.myRenderer = new RendererThread2();

                ourInstance.myLogicRenderer.Init();
                // Core.Instance already returns the new object here because ourInstance was
                // assigned above.
                Core.Instance.myRenderer.Init();

                ourInstance.myCurrentScene = null;

                ourInstance.myBounceTargetWrapper = new ShadowBounceTargetWrapper();
            }
        }

        // instance
        public static Core Instance
        {
            get
            {
                return ourInstance;
            }
        }

        // destroys singleton instance
        public static void ShutDown()
        {
        }
    }
}
