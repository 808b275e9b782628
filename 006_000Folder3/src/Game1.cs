/*
 * Hosts the game loop and wires the engine singletons together: the constructor creates the
 * EuphoriaGame Root, Initialize sets up the shared save device, loads options and the saved game
 * and picks a back buffer size, and LoadContent builds the Common and Nemesis3D cores and pushes
 * the first modes. Each frame, Update and Draw hand control to whichever mode is on top of Root's
 * mode stack, and the game exits once that stack is empty. EndDraw waits on the Core sync flags,
 * applies resolution changes requested through Core and rebuilds render targets when the viewport
 * changes. The public methods act on the top mode and are registered under "Game" in
 * ActionExecuter.Defaults.
 */
#region Using Statements

using System;
using System.Threading;
using System.Xml.Serialization;

using EasyStorage;

using EuphoriaGame;
using EuphoriaGame.Modes;
using EuphoriaGame.Segments;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


using Nemesis3D;

using Common.Animation;
using Common.Events;

#endregion

namespace Euphoria
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public class Game1 : Microsoft.Xna.Framework.Game
	{
		GraphicsDeviceManager graphics;
		GameTime updateTime;
		GameTime drawTime;

		/// <summary>
		/// Maps four names to objects in ActionExecuter.Defaults, including this Game1 under
		/// "Game", which reaches LevelClear, PushCinematic, PlayRecording and
		/// FastForwardRecordingToMS; it is called from LoadContent once the Root managers it reads
		/// are in place.
		/// </summary>
		public void InitScriptSystem()
		{
			ActionExecuter.Defaults.Add("Command", Root.Instance.myCommandHandler);
			ActionExecuter.Defaults.Add("Message", Root.Instance.myMessageBoxDatabase);
			ActionExecuter.Defaults.Add("Game", this);
			ActionExecuter.Defaults.Add("Audio", Root.Instance.myAudioManager);
		}

		public void LevelClear()
		{
			// Only the mode on top of the stack is told it finished; modes below it are untouched.
			Root.Instance.myModeStack.Peek().ModeFinished();
		}

		public Game1()
		{
			graphics = new GraphicsDeviceManager(this);
			// A second ContentManager with the same root is handed to Root alongside Content, so
			// the two load and unload independently.
			Content.RootDirectory = "Content";

			ContentManager localizationHelper = new ContentManager(Services);
			localizationHelper.RootDirectory = "Content";

			// Root must exist here, before Initialize, which reads Root.Instance for the save
			// device and options.
			Root.CreateInstance(Content, localizationHelper, Services);
		}

		private void InitRenderingData()
		{
			// Runs after Core.CreateInstance in LoadContent, since it writes into Core.Instance.
			Core.Instance.myLogicRenderer.myScene = new Nemesis3D.Scene();

			ModelFactory.GetSphere();
			ModelFactory.GetCone();
		}

        /// <summary>
        /// Handles the completion of a save operation.
        /// </summary>
        private void saveDevice_SaveCompleted(object sender, FileActionCompletedEventArgs args)
        {
        }

        private void LoadOptions()
        {
        	// Blocks the calling thread, polling every 10 ms, until the save device reports ready;
        	// Initialize steps the device once beforehand.
        	while (!Root.Instance.mySaveDevice.IsReady)
        	{
        		Thread.Sleep(10);
        	}
            // Create a serializer for the options data.
            XmlSerializer serializer = new XmlSerializer(typeof(EuphoriaGame.Modes.OptionsData));

            // Check to see if an options file exists.
            if (Root.Instance.mySaveDevice.FileExists(EuphoriaGame.Root.Instance.SaveContainer, EuphoriaGame.Root.Instance.OptionsFileName))
            {
                // Load the options.
                EuphoriaGame.Root.Instance.mySaveDevice.Load(
                    EuphoriaGame.Root.Instance.SaveContainer,
                    EuphoriaGame.Root.Instance.OptionsFileName,
                    delegate(System.IO.Stream stream)
                    {
                        // Replaces the options object Root already holds only when the file
                        // exists; with no file the existing GlobalOptionsData is left as it is.
                        EuphoriaGame.Root.Instance.GlobalOptionsData = (EuphoriaGame.Modes.OptionsData)serializer.Deserialize(stream);
                    }
                );
            }
        }

        private void LoadSave()
        {
        	while (!Root.Instance.mySaveDevice.IsReady)
        	{
        		Thread.Sleep(10);
        	}
            // Create a serializer for the saved game.
            XmlSerializer serializer = new XmlSerializer(typeof(EuphoriaGame.GameState));

            // Check to see if a saved game exists.
            if (Root.Instance.mySaveDevice.FileExists(EuphoriaGame.Root.Instance.SaveContainer, EuphoriaGame.Root.Instance.SaveFileName))
            {
                // Load the saved game.
                EuphoriaGame.Root.Instance.mySaveDevice.Load(
                    EuphoriaGame.Root.Instance.SaveContainer,
                    EuphoriaGame.Root.Instance.SaveFileName,
                    delegate(System.IO.Stream stream)
                    {
                        // As with options, myGameState is replaced only if a save file is present.
                        EuphoriaGame.Root.Instance.myGameState = (EuphoriaGame.GameState)serializer.Deserialize(stream);
                    }
                );
            }
        }

		/// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
		{
			EasyStorage.EasyStorageSettings.SetSupportedLanguages(Language.English);
            // Create a shared save device.
            SharedSaveDevice saveDevice = new SharedSaveDevice();

            // Add it to the components.
            this.Components.Add(saveDevice);

            // Make sure the device has a valid save location.
            saveDevice.DeviceSelectorCanceled += delegate(object s, SaveDeviceEventArgs e)
            {
                // Both events are answered with Force, so a cancelled selector or a disconnected
                // device does not leave the game without a save location.
                e.Response = SaveDeviceEventResponse.Force;
            };
            saveDevice.DeviceDisconnected += delegate(object s, SaveDeviceEventArgs e)
            {
                e.Response = SaveDeviceEventResponse.Force;
            };
            saveDevice.PromptForDevice();

          	saveDevice.SaveCompleted += new SaveCompletedEventHandler(saveDevice_SaveCompleted);
            Root.Instance.mySaveDevice = saveDevice;


            // Initialize runs before the game loop updates components, so the device is stepped
            // once by hand before LoadOptions and LoadSave wait on IsReady.
            Root.Instance.mySaveDevice.Update(new GameTime());
			LoadOptions();
			LoadSave();

			this.IsFixedTimeStep = false;
			graphics.IsFullScreen = true;
			graphics.SynchronizeWithVerticalRetrace = false;

			graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
			graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;

			// Picks a default size from the desktop mode: above 1920x1080 in both dimensions, for
			// example 2560x1440, and exactly 1920x1080 both give 1366x768, 1600x1200 gives
			// 1280x1024, and any other mode keeps the desktop size.
			if (GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width > 1920 && GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height > 1080)
			{
				graphics.PreferredBackBufferWidth = 1366;
				graphics.PreferredBackBufferHeight = 768;
			}
			if (GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width == 1920 && GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height == 1080)
			{
				graphics.PreferredBackBufferWidth = 1366;
				graphics.PreferredBackBufferHeight = 768;
			}
			if (GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width == 1600 && GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height == 1200)
			{
				graphics.PreferredBackBufferWidth = 1280;
				graphics.PreferredBackBufferHeight = 1024;
			}

			// A graphics level other than -1 makes the stored display mode, fullscreen and vsync
			// settings override the defaults above; -1 keeps those defaults and stores level 3,
			// which LoadContent passes to Core.CreateInstance.
			if (Root.Instance.GlobalOptionsData.mySelectedGraphicsLevel != -1)
			{
				graphics.PreferredBackBufferWidth = Root.Instance.GlobalOptionsData.myDisplayMode.Width;
				graphics.PreferredBackBufferHeight = Root.Instance.GlobalOptionsData.myDisplayMode.Height;
				graphics.IsFullScreen = Root.Instance.GlobalOptionsData.myUseFullscreen;
				graphics.SynchronizeWithVerticalRetrace = Root.Instance.GlobalOptionsData.myWaitForVSync;
			}
			else
			{
				Root.Instance.GlobalOptionsData.mySelectedGraphicsLevel = 3;
			}
			// With ForceFullScreen set, which Program does for the "-forcewindowed" argument, the
			// window is kept out of fullscreen whatever the options say.
			if (Program.ForceFullScreen)
			{
				graphics.IsFullScreen = false;
			}
			graphics.PreferMultiSampling = false;
			graphics.ApplyChanges();
			base.Initialize();
		}

		/// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
		{
			// Common.Root and Nemesis3D.Core must exist before InitRenderingData, InitScriptSystem
			// and the database loads below use them.
			Common.Root.CreateInstance(Content);

			Nemesis3D.Core.CreateInstance(GraphicsDevice, Content, EuphoriaGame.Root.Instance.GlobalOptionsData.mySelectedGraphicsLevel);
			if (Program.ForceFullScreen)
			{
				Nemesis3D.Core.Instance.IsFullScreen = false;
			}
			InitRenderingData();

			InitScriptSystem();

			Root.Instance.myDecoratormanager.LoadDatabase();
			Root.Instance.myBulletManager.LoadDataBase();

			Root.Instance.myGFXManager = graphics;
			Root.Instance.myWindow = Window;
			Root.Instance.ForceFullScreen = Program.ForceFullScreen;

			Root.Instance.ApplyGlobalOptionsData(Root.Instance.GlobalOptionsData, false);
			// Copies back the fullscreen and vsync values the graphics manager ended up with after
			// the options were applied, so the stored options match the device.
			Root.Instance.GlobalOptionsData.myUseFullscreen = Root.Instance.myGFXManager.IsFullScreen;
			Root.Instance.GlobalOptionsData.myWaitForVSync = Root.Instance.myGFXManager.SynchronizeWithVerticalRetrace;

			// The video mode is pushed last, so it sits on top and is the one Update and Draw run
			// first; SignInMode is next once it is removed.
			Root.Instance.myModeStack.Push(new SignInMode());
			Root.Instance.myModeStack.Push(new VideoMode("GFX//CutScenes/Intro"));

			GC.Collect();


			GraphicsDevice.DeviceResetting += new EventHandler<EventArgs>(GraphicsDeviceResettingEventHandler);
			GraphicsDevice.DeviceReset += new EventHandler<EventArgs>(GraphicsDeviceResetHandler);
		}

		public void GraphicsDeviceResetHandler(object sender, EventArgs e)
		{
		}

		public void GraphicsDeviceResettingEventHandler(object sender, EventArgs e)
		{
			// Stops the render thread from starting again and yields with Sleep(0) until it
			// reports finished, so the device reset does not proceed while that thread is still
			// rendering.
			Core.Instance.IsReseting = true;

			Core.Instance.IsRenderThreadAllowedToStart = false;

			while (!Core.Instance.IsRenderThreadFinished)
			{
				Thread.Sleep(0);
			}
		}

		/// <summary>
		/// UnloadContent will be called once per game and is the place to unload
		/// all content.
		/// </summary>
		protected override void UnloadContent()
		{
            Core.Instance.myRenderer.Shutdown();
		}

		/// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
		{
			// Returning before base.Update also skips updating game components, including the save
			// device, while the window is inactive.
			if (IsActive == false)
			{
				return;
			}

			if(Root.Instance.ShowCursor != IsMouseVisible)
			{
				IsMouseVisible = Root.Instance.ShowCursor;
			}

			updateTime = gameTime;
			Common.Root.Instance.myCurrentClockTime = (float)gameTime.TotalGameTime.TotalSeconds;
			Root.Instance.mySongHandler.Update((float)gameTime.ElapsedGameTime.TotalSeconds);


			// Only the top mode is updated; a mode can push or pop during this call, and an empty
			// stack afterwards ends the game.
			Root.Instance.myModeStack.Peek().Update(gameTime);


			if (Root.Instance.myModeStack.Count == 0)
				Exit();

			base.Update(gameTime);
		}


		/// <summary>
		/// This is called when the game should draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Draw(GameTime gameTime)
		{
			drawTime = gameTime;


			// Only the top mode renders, so modes lower on the stack draw nothing this frame.
			Root.Instance.myModeStack.Peek().Render(gameTime);


			base.Draw(gameTime);
		}

		protected override void EndDraw()
		{
			// Signals the end of this frame's logic, then spins without sleeping until Core allows
			// the sync, before base.EndDraw presents the frame.
			Core.Instance.LogicFinished();
			do
			{

			} while (Core.Instance.IsOkToSync() == false);

			base.EndDraw();

			if (Program.ForceFullScreen)
			{
				Core.Instance.IsFullScreen = false;
			}

			// Resolution changes requested through Core are applied here, between frames, by
			// copying Core's preferred size, fullscreen and vsync settings into the graphics
			// manager.
			if (Core.Instance.myResolutionChange)
			{
				Core.Instance.myResolutionChange = false;
				graphics.PreferredBackBufferWidth = Core.Instance.PreferredBackBufferWidth;
				graphics.PreferredBackBufferHeight = Core.Instance.PreferredBackBufferHeight;
				graphics.IsFullScreen = Core.Instance.IsFullScreen;
				graphics.SynchronizeWithVerticalRetrace = Core.Instance.SynchronizeWithVerticalRetrace;

				graphics.ApplyChanges();
			}

			// Render targets are rebuilt at the back buffer size, and the current viewport is
			// saved so the next frame compares against it.
			if (Core.Instance.myDefaultViewPort.Bounds != Core.Instance.myDevice.Viewport.Bounds || Core.Instance.myGFXSettingChange || Core.Instance.myResolutionChange)
			{
				Core.Instance.myRenderer.CreateRenderTargets(new Point(Root.Instance.myGFXManager.PreferredBackBufferWidth, Root.Instance.myGFXManager.PreferredBackBufferHeight));
				Core.Instance.myDefaultViewPort = Core.Instance.myDevice.Viewport;
				Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScale();
			}
			Core.Instance.myGFXSettingChange = false;
		}

		public void PushCinematic(string aName)
		{
			LevelMode mode = ((LevelMode) EuphoriaGame.Root.Instance.myModeStack.Peek());

			// Every clip whose name equals aName pushes its own CutSceneMode, so duplicate names
			// push several and no match pushes none; the top mode must be a LevelMode or the cast
			// throws.
			foreach (var data in mode.myCinematics.myClips)
			{
				if(data.myName == aName)
				{
					Root.Instance.myModeStack.Push(new CutSceneMode( mode.myCurrentInGamePlayer,  data, mode.myLevel.myLevelFileName));
				}
			}
		}


		public void PlayRecording(string aFile)
		{
			CutSceneMode mode = ((CutSceneMode)EuphoriaGame.Root.Instance.myModeStack.Peek());

			mode.myRecording = new RecordingManager();
			// For aFile "intro" the path is the level content root combined with
			// "Recordings/intro.recording"; the top mode must be a CutSceneMode.
			mode.myRecording.Play(System.IO.Path.Combine(EuphoriaGame.Root.Instance.myLevelContentManager.RootDirectory, "Recordings/" + aFile + ".recording"));
			Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = true;
		}
		
		public void FastForwardRecordingToMS(float someSeconds)
		{
			CutSceneMode mode = ((CutSceneMode)EuphoriaGame.Root.Instance.myModeStack.Peek());

			// The argument is divided by 1000 and then by the frame time to get a frame index, so
			// 2000 with a frame time of 0.02 gives (2000 / 1000) / 0.02 = 100, cast to int.
			mode.myRecording.FastForwardTo((int)((someSeconds/1000)/Common.Root.Instance.myFrameTime));
		}


		protected override void OnExiting(System.Object sender, ExitingEventArgs args)
		{
		}
	}
}
