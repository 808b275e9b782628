/*
 * A process-wide singleton that creates and holds the game's subsystems, both content managers,
 * the mode stack and global settings such as volumes and options data. CreateInstance must be
 * called before Instance is read, since Instance returns null until then, and later calls are
 * ignored. ApplyGlobalOptionsData stores new options and passes them to the music, sound and input
 * systems, and on request to the graphics core.
 */
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using EuphoriaGame;
using EasyStorage;
using Common;
using Nemesis3D;
using System.Xml.Serialization;
using EuphoriaGame.Audio;
using EuphoriaGame.Gui;
using EuphoriaGame.Segments;
using EuphoriaGame.CommandHandler;
using EuphoriaGame.Journals;
using EuphoriaGame.Input;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;




namespace EuphoriaGame
{
    public class Root
    {
        /// <summary>
        /// Set by the first CreateInstance call and never replaced.
        /// </summary>
        static Root ourInstance;
        public String SaveContainer = "Project Temporality Save";
        public String OptionsFileName = "TemporalityOptions.xml";
        public String SaveFileName = "TemporalitySave.xml";

        public InputManager myInputManager;
        public PlayerHandler myPlayerHandler;
        public GameObjectContainer myGameObjects;
        public EntityContainer myEntities;
        public ContentManager myContentManager;
        public ContentManager myLevelContentManager;
        
        public AgentContainer myAgents;
        public Map myMap;
        public Random myRandom;
        public CommandHandler.CommandHandler myCommandHandler;
        public MessageBoxContainer myMessageBoxDatabase;
        public TimerContainer myTimers;
        public TimedEffects.TimedEffectHandler myTimedEffects;

        /// <summary>
        /// Holds the active modes; SignInMode swaps itself for the main menu with Pop followed by
        /// Push.
        /// </summary>
        public Stack<Modes.Mode> myModeStack;
        public PlatformContainer myPlatformHandler;
        public GuiManager myGuiManager;

        public AudioManager myAudioManager;
        public float GlobalMusicVolume = .5f;
        public float GlobalSoundVolume = 1f;

        public GameObjects.BulletManager myBulletManager;
        public GameObjects.DecoratorManager myDecoratormanager;
        public GameObjects.ShooterManager myShooterManager;
        public InputStuff.DpadHandler myDPADHandler;
        public GraphicsDeviceManager myGFXManager;
        public JournalManager myJournalManager;
        public SongHandler mySongHandler;
        public Gui.MiniMap myMinimapHandler;

        public TimedGameEffects.TimedGameEffectHandler myTimedGameEffects;
        public RotationTargetContainer myRotTargets;
        public IServiceProvider myServices;
        public bool ShowCursor;
        public AllowedInputs AllowedInput;
        public InGamePlayer thePlayer;
        public GameState myGameState;
        public SharedSaveDevice mySaveDevice;
        public OptionsData GlobalOptionsData;
        public bool ForceFullScreen = false;
        public GameWindow myWindow;

        /// <summary>
        /// With aRefreshGFXFLag, resolution, full screen, vsync and graphics level are copied to
        /// the core and both change flags are raised for the core to act on; without it only the
        /// stored options and the music, sound and mouse settings change.
        /// </summary>
        public void ApplyGlobalOptionsData(OptionsData someData, bool aRefreshGFXFLag)
        {
            GlobalOptionsData = someData;
            if (aRefreshGFXFLag)
            {
                Core.Instance.PreferredBackBufferWidth = GlobalOptionsData.myDisplayMode.Width;
                Core.Instance.PreferredBackBufferHeight = GlobalOptionsData.myDisplayMode.Height;
                Core.Instance.IsFullScreen = GlobalOptionsData.myUseFullscreen;
                Core.Instance.SynchronizeWithVerticalRetrace = GlobalOptionsData.myWaitForVSync;
                Core.Instance.myResolutionChange = true;

                // The stored level is cast straight to the enum, with no range check.
                Core.Instance.myGraphicsLevel = (Core.GraphicsLevel)GlobalOptionsData.mySelectedGraphicsLevel;
                Core.Instance.myGFXSettingChange = true;
            }

            // Music volume goes straight to the song handler, while the audio and input managers
            // are told to refresh sound level and mouse sensitivity.
            Instance.mySongHandler.SetVolume(GlobalOptionsData.myMusicLevel);
            myAudioManager.UpdateSoundLevel();
            myInputManager.SetMouseSens(GlobalOptionsData.myMouseSensetivity);

        }
        
        public void SetMenuMode()
        {
        }

        public void SetIngameMode()
        {
        }

        /// <summary>
        /// Private, so CreateInstance is the only way to build a Root. The generator is seeded with
        /// 1, so its sequence is the same on every run.
        /// </summary>
        private Root(ContentManager aContentManager, ContentManager aLevelContentManager, IServiceProvider aServiceProvider)
        {
            myContentManager = aContentManager;
            myLevelContentManager = aLevelContentManager;
            myServices = aServiceProvider;
            // Every subsystem is built here, before Instance is available, so any constructor that
            // reads Root.Instance would still see null.
            myInputManager = new InputManager();
            myPlayerHandler = new PlayerHandler();
            myGameObjects = new GameObjectContainer();
            myEntities = new EntityContainer();
            myMap = new Map();
            myRandom = new Random(1);
            myAgents = new AgentContainer();
            myCommandHandler = new CommandHandler.CommandHandler();
            myModeStack = new Stack<Modes.Mode>();
            myMessageBoxDatabase = new MessageBoxContainer();
            myTimers = new TimerContainer();
            myTimedEffects = new TimedEffects.TimedEffectHandler();
            myPlatformHandler = new PlatformContainer();
            myGuiManager = new GuiManager();

            myAudioManager = new AudioManager();
            myBulletManager = new GameObjects.BulletManager();
            myDecoratormanager = new GameObjects.DecoratorManager();
            myShooterManager = new GameObjects.ShooterManager();
            myDPADHandler = new InputStuff.DpadHandler();
            myJournalManager = new JournalManager();
            mySongHandler = new SongHandler();
            myMinimapHandler = new Gui.MiniMap();
            myTimedGameEffects = new TimedGameEffects.TimedGameEffectHandler();
            myRotTargets = new RotationTargetContainer();
            AllowedInput = new AllowedInputs();
            myGameState = new GameState();
            GlobalOptionsData = new OptionsData();
           

        }
        /// <summary>
        /// Builds the singleton on the first call only; later calls leave it unchanged even when
        /// given different content managers.
        /// </summary>
        public static void CreateInstance(ContentManager aContentManager, ContentManager aLevelContentManager, IServiceProvider aServiceProvider)
        {
            if (ourInstance == null)
            {
                ourInstance = new Root(aContentManager, aLevelContentManager, aServiceProvider);

            }
        }
        /// <summary>
        /// Returns null until CreateInstance has run.
        /// </summary>
        public static Root Instance
        {
            get
            {
                return ourInstance;
            }
        }

        public static void ShutDown()
        {

        }



    }
}
