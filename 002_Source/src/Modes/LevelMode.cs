/*
 * Runs one playable level from loading to completion. InitLevel clears the shared Root and Core
 * singletons and then loads the level's geometry, lights, triggers, particles, databases and
 * player before priming the renderer; LoadLevel does the per-model and per-light work. Each Update
 * advances logic in fixed steps of Common.Root.Instance.myFrameTime, and each step calls
 * GatherInputs, UpdateWorld, ResolveInputs and PerformFrame in that order. After the steps, Update
 * acts on at most one request: death, time warp, clone spawn, menu or reset. Render draws the
 * timer HUD and the scene, then clears the flag that Update sets, so Update does work only once
 * per Render. ModeFinished scores the run against star limits, saves the game state and pushes the
 * cleared-level mode.
 */
using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using Nemesis3DCommon;
using System.Collections.Generic;
using System.Threading;
using Common;
using Common.Events;
using Common.Animation;
using System.Xml.Serialization;

using Common.Triggers;

namespace EuphoriaGame.Modes
{
    /// <summary>
    /// Mode for playing a level; most of the state it touches lives in the Root and Core
    /// singletons, which InitLevel resets before filling them again.
    /// </summary>
    public class LevelMode : Mode
    {
        /// <summary>
        /// Set at the end of Update and cleared at the end of Render; while set, Update returns
        /// early, so logic runs at most once between two renders.
        /// </summary>
        private bool myHasUpdatedFlag;
        private Color myTextColor = new Color();

        /// <summary>
        /// Player profile from the player handler; its myHasDiedFlag makes the first-death message
        /// appear only once.
        /// </summary>
        private Player.Player myCurrentPlayer;
        /// <summary>
        /// Per-level player created in InitLevel and passed to the command handler, minimap, bullet
        /// manager and every mode this one pushes.
        /// </summary>
        public Player.InGamePlayer myCurrentInGamePlayer;

        private SpriteFont myTimeFont;
        private SpriteFont myProfilerFont;
        private Texture2D myTimerBlock;
        private Texture2D myTimerFront;

        /// <summary>
        /// 3D lookup texture used as the tone mapper's colour correction.
        /// </summary>
        private Texture3D myColorGrading;

        public LevelWrapper myLevel;

        /// <summary>
        /// Exposure offset taken from the level; Render's O and P keys shift it in steps of 0.025.
        /// </summary>
        public float myAutoExposure;

        /// <summary>
        /// Real time in seconds that has not yet been used up by fixed logic steps; it carries over
        /// between Update calls.
        /// </summary>
        private float myLogicLeftOverTime = 0;

        public bool myIsSingleRun;

        /// <summary>
        /// Set by ModeFinished and cleared at the start of every Update.
        /// </summary>
        private bool myIsClearingLevel = false;
        /// <summary>
        /// Reset request; Update clears it at its start and sets it again only from the input state
        /// within that same Update.
        /// </summary>
        private bool shouldResetFlag;

        /// <summary>
        /// Cached "mm:ss" text for the HUD timer, rebuilt only when the minute or second changes.
        /// </summary>
        private string myTime;

        public ContentManager myContent;
        public bool myIsSpeedRunFlag;

        /// <summary>
        /// Start at -1 so the first Render always sees a change and formats myTime.
        /// </summary>
        private int myMinutes = -1;
        private int mySeconds = -1;

        /// <summary>
        /// Toggled by the debug GUI input; it controls both the HUD drawing and the GUI manager
        /// update.
        /// </summary>
        public bool myRenderGUIFlag = true;

        /// <summary>
        /// Cinematics taken from the level data loaded in LoadLevel.
        /// </summary>
        public CinematicContainer myCinematics;

        public LevelMode()
            : base()
        {
        }

        /// <summary>
        /// Must run before Update or Render. The order matters: singletons are cleared first, then
        /// the level is loaded, then the triggers and databases that refer to loaded entities are
        /// set up, and only then is the renderer primed and the exposure set.
        /// </summary>
        public void InitLevel(ContentManager someContent, LevelWrapper aLevel, bool aIsSpeedRunFlag, bool aIsSingleRun)
        {
            myContent = someContent;
            myIsSpeedRunFlag = aIsSpeedRunFlag;

            // Kept in a field because Render adjusts it later and passes it back to Core.
            myAutoExposure = aLevel.myAutoExposureAdjustment;

            Root.Instance.myPlayerHandler.ClearAvatars();

            myLevel = aLevel;

            myTextColor = Color.WhiteSmoke;

            myIsSingleRun = aIsSingleRun;

            // Keeps only the first 20 entries of the static model-mesh list and resets the hidden
            // counter to match. Example: with 35 meshes, RemoveRange(20, 15) drops the last 15
            // loaded for an earlier level.
            Model_Mesh.myHiddenModelMeshCounter = 20;
            if (Model_Mesh.ourModelMeshes.Count > 20)
            {
                Model_Mesh.ourModelMeshes.RemoveRange(20, Model_Mesh.ourModelMeshes.Count - 20);
            }

            // Every shared registry is emptied here so that nothing from a previously played level
            // stays in the scene, map, triggers or managers before LoadLevel fills them.
            Core.Instance.myLogicRenderer.Init();
            Core.Instance.myLogicRenderer.myScene.Clear();

            Root.Instance.myMap.Clear();
            Core.Instance.myLogicRenderer.myScene.myPortalManager.Clear();
            Root.Instance.myCommandHandler.Clear();
            Root.Instance.myEntities.Clear();
            Root.Instance.myGameObjects.Clear();
            Root.Instance.myAudioManager.Clear();
            Root.Instance.myBulletManager.Clear();
            Root.Instance.myRotTargets.Clear();
            Root.Instance.myAgents.Clear();
            Common.Root.Instance.myTriggerDictionary.Clear();
            Root.Instance.myTimedEffects.Clear();

            Root.Instance.myGuiManager.myComponents.Clear();

            // Resets the shared game clock; Update's myCurrentTime is derived from frame counters
            // that this clock state drives.
            Common.Root.Instance.ResetTime();

            myTimeFont = someContent.Load<SpriteFont>(@"Gfx\Fonts\TimeFont");
            myProfilerFont = someContent.Load<SpriteFont>(@"Gfx\Fonts\ProfilerFont");
            myTimerBlock = someContent.Load<Texture2D>(@"Gfx\GUI\UI\Timer_Back");
            myTimerFront = someContent.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(@"Gfx\GUI\UI\Timer_Front");
            // Both timer textures are registered as GUI textures, in addition to being drawn
            // directly in Render.
            Common.Root.Instance.AddGuiTexture(myTimerBlock);
            Common.Root.Instance.AddGuiTexture(myTimerFront);
            
            // Environment data is loaded only when the level names a portals file.
            if (myLevel.myPortalsFileName.Length > 0)
            {
                PortalDataSet eviromentData = someContent.Load<PortalDataSet>(myLevel.myEnvironmentsFileName);
                Core.Instance.myCurrentScene.myEnviroments.InitEnviroments(eviromentData);
            }

            // Message boxes are shown in normal play and hidden in speed runs.
            Root.Instance.myMessageBoxDatabase.myDisplayFlag = !aIsSpeedRunFlag;

            // Builds an extra light with a fixed rotation of 125 degrees about X and 45 about Y,
            // then scales its colour by zero.
            LightInstance ambLight =
                new LightInstance(
                    new Light(),
                    Matrix.Identity);

            Matrix rot = Matrix.CreateRotationX(MathHelper.ToRadians(125.0f)) * Matrix.CreateRotationY(MathHelper.ToRadians(45.0f));

            ambLight.myMatrix = rot;
            ambLight.myLightData.myColor *= 0.0f;

            // Loads models, collision, lights and triggers; it must come before the entity lookups
            // done by the decorator section below.
            LoadLevel(myLevel, myLevel.myLevelFileName, someContent);

            // The colour grading file name is appended to a fixed folder under the content root.
            myColorGrading = someContent.Load<Texture3D>("Gfx//ColorGradings//" + myLevel.myColorGradingFile);

            // An empty journal file name clears the journal instead of loading one.
            if (aLevel.myJournalFile.Length > 0)
            {
                Root.Instance.myJournalManager.LoadDataBase(aLevel.myJournalFile);
            }
            else
            {
                Root.Instance.myJournalManager.Clear();
            }

            // Portals and rooms are computed only after LoadLevel has added the instances to the
            // scene.
            if (myLevel.myPortalsFileName.Length > 0)
            {
                Core.Instance.myLogicRenderer.myScene.myPortalManager.CalculatePortalsAndRooms(Core.Instance.myLogicRenderer.myScene, someContent.Load<PortalDataSet>(myLevel.myPortalsFileName));
                Core.Instance.myCurrentScene.myEnviroments.BuildEnviroments(false, myLevel.myLevelFileName);
            }
            // The in-game player is built from the current profile for this level.
            myCurrentPlayer = Root.Instance.myPlayerHandler.GetCurrentPlayer();
            myCurrentInGamePlayer = myCurrentPlayer.CreateInGamePlayer(myLevel);

            // The entry is removed first so that Add never finds an existing "Triggers" key left
            // by the previous level; actions then see this level's trigger dictionary.
            if (ActionExecuter.Defaults.ContainsKey("Triggers"))
            {
                ActionExecuter.Defaults.Remove("Triggers");
            }
            ActionExecuter.Defaults.Add("Triggers", Common.Root.Instance.myTriggerDictionary);

            Root.Instance.myMessageBoxDatabase.LoadDataBase(myLevel.myMessageBoxFileName, someContent);
            Root.Instance.myTimers.LoadDataBase(myLevel.myTimerFileName, someContent);

            // The platform database loads through Root's content manager, not through the
            // someContent parameter.
            Root.Instance.myPlatformHandler.LoadDatabase(myLevel.myPlatformFileName, myLevel.myPlatformAreaFileName, Root.Instance.myContentManager);

            // Each emitter listed in the particle file is loaded as its own ParticleSystemData
            // asset and placed at its stored position with a translation matrix.
            if (myLevel.myParticleFileName.Length > 0)
            {
                ParticleSystemDataWrapperList particleListWrapper = someContent.Load<ParticleSystemDataWrapperList>(myLevel.myParticleFileName);

                for (int i = 0; i < particleListWrapper.myEmittors.Count; ++i)
                {
                    ParticleSystemData data = someContent.Load<ParticleSystemData>(particleListWrapper.myEmittors[i].myParticleEmittorName);
                    // The emitter is given the current camera's far plane and the post-process
                    // half-pixel offset, so the camera and post process must already exist at this
                    // point.
                    Nemesis3D.InstanceHierarchy.ParticleSystemInstance emittor = new Nemesis3D.InstanceHierarchy.ParticleSystemInstance(
                        data,
                        Core.Instance.myLogicRenderer.myScene.GetCameraInstance().myCamera.myZFar,
                        Core.Instance.myRenderer.myPostProcess.myFullScreenHelper.halfPixel,
                        Matrix.CreateTranslation(particleListWrapper.myEmittors[i].myPosition), true);

                    Core.Instance.myLogicRenderer.myScene.myParticles.Add(emittor);
                }
            }

            Root.Instance.myCommandHandler.myIngamePlayer = myCurrentInGamePlayer;

            myCurrentInGamePlayer.SetStartDirection(myLevel.myLookDirection);

            // Shooters are loaded only when the level lists shooter files.
            if (aLevel.myShooterFiles.Length > 0)
            {
                Root.Instance.myShooterManager.LoadDataBase(aLevel.myShooterFiles);
            }

            // Attaches movement or tracker decorators to entities by name. Names that do not match
            // an entity are skipped.
            if (aLevel.myMovementDecoraterList.Length > 0)
            {
                DecoratorListList decList = someContent.Load<DecoratorListList>(aLevel.myMovementDecoraterList);
                for (int i = 0; i < decList.myDecoraters.Count; ++i)
                {
                    for(int k = 0; k < decList.myDecoraters[i].myEntities.Count; ++k)
                    {
                        GameObject go = Root.Instance.myEntities.GetEntity(decList.myDecoraters[i].myEntities[k]);

                        if (go != null)
                        {
                            // Type 0 selects a movement decorator and any other value selects a
                            // tracker bound to the entity. The stored index counts from 1: a
                            // stored 3 fetches index 2.
                            if (decList.myDecoraters[i].myMovementDecoraterType == 0)
                            {
                                go.AddDecorater(Root.Instance.myDecoratormanager.GetMovement((int)decList.myDecoraters[i].myMovementDecorater - 1));
                            }
                            else
                            {
                                go.AddDecorater(Root.Instance.myDecoratormanager.GetTracker((int)decList.myDecoraters[i].myMovementDecorater - 1, go));
                            }
                        }
                    }
                }
            }

            // The minimap is added to the GUI components after they were cleared above, so it is
            // the first component for this level.
            Root.Instance.myGuiManager.myComponents.Add(Root.Instance.myMinimapHandler);
            Root.Instance.myMinimapHandler.SetIngamePlayer(myCurrentInGamePlayer);

            Root.Instance.SetIngameMode();
            // Stores the device's current viewport as the default one.
            Core.Instance.myDefaultViewPort = Core.Instance.myDevice.Viewport;

            // The level asset is loaded a second time here only to read its minimap data.
            LevelData data2 = someContent.Load<LevelData>(myLevel.myLevelFileName);
            Root.Instance.myMinimapHandler.GenerateMiniMap(data2.myMiniMap);

            //Clean up unnecessary memory from model loading etc
            System.GC.Collect();

			// Clears the time-scale game time so the time editor starts from zero in this level.
			Common.Root.Instance.myCurrentGameTimeInTimeScaleMode = 0.000f;
            Root.Instance.AllowedInput.Reset();
            // The same remove-then-add pattern as for "Triggers" publishes this level's
            // allowed-input set to actions.
            if (ActionExecuter.Defaults.ContainsKey("AllowedInput"))
            {
                ActionExecuter.Defaults.Remove("AllowedInput");
            }
            ActionExecuter.Defaults.Add("AllowedInput", Root.Instance.AllowedInput);

            // Spins with Thread.Sleep(0), yielding the time slice, until the render thread reports
            // it has finished; the colour correction and warm-up below run only after that.
            while (Core.Instance.IsRenderThreadFinished == false)
            {
                Thread.Sleep(0);
            }

            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScale();

            Nemesis3D.ToneMapper.State color_correction =  Nemesis3D.ToneMapper.State.NormalColorCorrection(myColorGrading);

            color_correction.Apply(Core.Instance.myRenderer.myToneMapper);
            
            // Runs the input manager 120 times with zero elapsed time, so no game time passes
            // during this loop.
            for (int i = 0; i < 120; ++i)
            {
                Root.Instance.myInputManager.Update(0.000f, true);
            }
            // Updates the camera and scene once with zero time so that the camera matrices are set
            // before the motion blur manager reads them.
            myCurrentInGamePlayer.myPlayerCamera.Update(0.000f);

            Core.Instance.myLogicRenderer.Update(0.000f);

            // The motion blur manager is fed the same camera matrices twice in a row.
            Core.Instance.myRenderer.myMotionBlurManager.Update(Core.Instance.myLogicRenderer.myScene.CurrentCamera.myInverseOrientationMatrix, Core.Instance.myLogicRenderer.myScene.CurrentCamera.myProjectionMatrix);
            Core.Instance.myRenderer.myMotionBlurManager.Update(Core.Instance.myLogicRenderer.myScene.CurrentCamera.myInverseOrientationMatrix, Core.Instance.myLogicRenderer.myScene.CurrentCamera.myProjectionMatrix);

            // The tone mapper is restarted after the colour correction has been applied and the
            // scene updated.
            Core.Instance.myRenderer.myToneMapper.Restart();

            // Waits for the render thread again before applying the level's auto exposure.
            while (Core.Instance.IsRenderThreadFinished == false)
            {
                Thread.Sleep(0);
            }

            Core.Instance.SetAutoExposure(myAutoExposure);
        }

        /// <summary>
        /// Blocks the calling thread, polling every 10 ms, until the save device is ready. It then
        /// starts an asynchronous save whose callback serializes Root's game state to XML on the
        /// stream given to it.
        /// </summary>
        private void SaveGameState()
        {
			while (!((EasyStorage.SaveDevice)Root.Instance.mySaveDevice).IsReady)
			{
				Thread.Sleep(10);
			}
			// The serializer is built on this thread and captured by the callback. The game state
			// is serialized when SaveAsync calls the delegate, so it reflects the state at that
			// moment.
			XmlSerializer serializer = new XmlSerializer(typeof(GameState));
			((EasyStorage.SaveDevice)Root.Instance.mySaveDevice).SaveAsync(
				Root.Instance.SaveContainer,
				Root.Instance.SaveFileName,
				delegate(System.IO.Stream stream)
				{
					serializer.Serialize(stream, Root.Instance.myGameState);
				});
        }

        /// <summary>
        /// Called when the level is completed. It stops effects and audio, records the result,
        /// increments campaign progression, saves, and pushes the LevelCleared mode on top of this
        /// one.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myTimedGameEffects.Clear();
            Root.Instance.myTimedEffects.Clear();

            Root.Instance.myAudioManager.Stop();

            LevelWrapper wrapper = myLevel;

            LevelState oldlevelState = Root.Instance.myGameState.GetLevelState(myLevel.myLevelFileName);

            LevelState levelState = new LevelState();
            levelState.HasCleared = true;

            // The star count grows with myTimeScore: each limit that the score strictly exceeds,
            // checked from 3 down to 1, sets the count. Example: limits 10/20/30 and a score of 25
            // give 2 stars; a score of exactly 30 also gives 2.
            levelState.myMaxTimeOver = myCurrentInGamePlayer.myTimeScore;
            if (wrapper.myEnData.my3StarLimit < levelState.myMaxTimeOver)
            {
                levelState.myStarCount = 3;
            } 
            else if (wrapper.myEnData.my2StarLimit < levelState.myMaxTimeOver)
            {
                levelState.myStarCount = 2;
            }
            else if (wrapper.myEnData.my1StarLimit < levelState.myMaxTimeOver)
            {
                levelState.myStarCount = 1;
            }
            else
            {
                levelState.myStarCount = 0;
            }

            levelState.LevelID = myLevel.myLevelFileName;

            // The new state replaces the stored one only when it has a strictly higher score, so a
            // weaker run keeps the earlier stars.
            if (oldlevelState.myMaxTimeOver < levelState.myMaxTimeOver)
            {
                Root.Instance.myGameState.SetLevelState(levelState.LevelID, levelState);
            }

            // Progression goes up on every completion, including replays of a cleared level.
            Root.Instance.myGameState.myCampaignProgression++;

            SaveGameState();

            myIsClearingLevel = true;

            Root.Instance.myModeStack.Push(new LevelCleared(myCurrentInGamePlayer, myLevel.myEnData, myIsSingleRun));
        }

        /// <summary>
        /// Loads the level asset, replaces its entity and trigger containers with any separate
        /// files the wrapper names, and then registers every model instance, light and trigger with
        /// the map, scene and shared registries.
        /// </summary>
        private void LoadLevel(LevelWrapper aLevel, string aName, ContentManager someContent)
        {
            LevelData data = someContent.Load<LevelData>(aName);

            myCinematics = data.myCinematics;
            // Each override is applied only when its path is non-null and non-empty; otherwise the
            // containers stored inside the level asset are kept.
            if (aLevel.myEntityData != null && aLevel.myEntityData.Length > 0)
            {
                data.myEntityData = someContent.Load<EntityDataContainer>(aLevel.myEntityData);
            }
            if (aLevel.myAreaTriggerData != null && aLevel.myAreaTriggerData.Length > 0)
            {
                data.myAreaTriggers = someContent.Load<AreaTriggerContainer>(aLevel.myAreaTriggerData);
            }
            if (aLevel.myTimeTriggerData != null && aLevel.myTimeTriggerData.Length > 0)
            {
                data.myTimeTriggers = someContent.Load<TimeTriggerContainer>(aLevel.myTimeTriggerData);
            }
            if (aLevel.myDataTriggerData != null && aLevel.myDataTriggerData.Length > 0)
            {
                data.myDataTriggers = someContent.Load<DataTriggerContainer>(aLevel.myDataTriggerData);
            }

            //Entity loading
            for (int i = 0; i < data.myModelInstances.Count; ++i)
            {
                data.myModelInstances[i].myModel.myModelNode.LoadEffects();
                
                // Builds the world matrix. User-added and absolute-orientation instances use
                // override times stored orientation. The others first multiply by the inverse of
                // the model's internal orientation, which removes that orientation from the stored
                // one.
                Matrix orientationMatrix = data.myModelInstances[i].myOrientation;
                if (data.myModelInstances[i].myIsUserAdded)
                {
                    orientationMatrix = data.myModelInstances[i].myOverRide * orientationMatrix;
                }
                else
                {
                    if (data.myModelInstances[i].myUseAbsoluteOrientation == false)
                    {
                        orientationMatrix = data.myModelInstances[i].myOverRide * (Matrix.Invert(data.myModelInstances[i].myModel.myInternalOrientation) * orientationMatrix);
                    }
                    else
                    {
                        orientationMatrix = data.myModelInstances[i].myOverRide * orientationMatrix;
                    }
                }

                //Global "Custom attributes"
                bool hasTemporality = false;
                if (data.myEntityData != null)
                {
                    hasTemporality = data.myEntityData.GetValue<bool>(data.myModelInstances[i].myInstanceName, "TemporalityFielded", false);
                }
                
                // A separate static height mesh, when present, is registered for height queries
                // only; it has no camera mesh and is kept apart from the collision instance below.
                if(data.myModelInstances[i].myModel.myStaticGetY != null)
                {
                    MeshDataInstance meshDataInstance = new MeshDataInstance(data.myModelInstances[i].myModel.myStaticGetY, null, orientationMatrix, data.myModelInstances[i].myModel.myIsLethal, hasTemporality);
                    Root.Instance.myMap.AddGetY(meshDataInstance);
                }

                MeshDataInstance colMeshDataInstance = null;

                // The collision mesh decides which map list the instance joins. Blockers become
                // dynamic objects, height meshes join the height queries, and all others join
                // collision. A model whose name contains "platform" (case-sensitive) joins both
                // collision and height queries.
                if (data.myModelInstances[i].myModel.myCollisionMesh != null)
                {
                    colMeshDataInstance = new MeshDataInstance(data.myModelInstances[i].myModel.myCollisionMesh, data.myModelInstances[i].myModel.myCameraCollisionMesh, orientationMatrix, data.myModelInstances[i].myModel.myIsLethal, hasTemporality);
                    colMeshDataInstance.myName = data.myModelInstances[i].myInstanceName;

                    bool hasCameraMesh = false;
                    if (data.myModelInstances[i].myModelName.Contains("platform"))
                    {
                        hasCameraMesh = true;
                    }

                    if (data.myModelInstances[i].myModel.myIsBlocker)
                    {
                        Root.Instance.myMap.AddDynamicObject(colMeshDataInstance);
                    }
                    else if (data.myModelInstances[i].myModel.myIsGetYMesh)
                    {
                        Root.Instance.myMap.AddGetY(colMeshDataInstance);
                    }
                    else
                    {
                        if (hasCameraMesh)
                        {
                            Root.Instance.myMap.AddGetY(colMeshDataInstance);
                        }
                        Root.Instance.myMap.AddCollision(colMeshDataInstance);
                    }
                }

                // Baked VPLs from every light animation of the instance are added to the scene one
                // by one.
                for (int j = 0; j < data.myModelInstances[i].myLightAnimationData.Count; ++j)
                {
                    for (int k = 0; k < data.myModelInstances[i].myLightAnimationData[j].myBakedVPLs.Count; ++k)
                    {
                        VPL vpl = data.myModelInstances[i].myLightAnimationData[j].myBakedVPLs[k];
                        Core.Instance.myLogicRenderer.myScene.AddVPL(vpl);
                    }
                }

                // The render instance shares the collision mesh's hierarchy when there is one and
                // gets null otherwise.
                MeshDataInstanceNode hierarchy = null;

                if (colMeshDataInstance != null)
                {
                    hierarchy = colMeshDataInstance.myHierarchy;
                }

                Nemesis3D.Instance instance = new Nemesis3D.Instance(data.myModelInstances[i].myModel.myModelNode, orientationMatrix, data.myModelInstances[i].myInstanceName, hierarchy);
                instance.SetTint(data.myModelInstances[i].myTint, data.myModelInstances[i].mySubstanceTint);
                instance.SetLightData(data.myModelInstances[i].myLightAnimationData);
                // Each model instance becomes both a scene instance and a GameObject_Entity with
                // the same instance name, linked through SetInstance.
                Core.Instance.myLogicRenderer.myScene.AddInstance(instance, true);

                GameObject_Entity entity = new GameObject_Entity(data.myModelInstances[i].myInstanceName);
                entity.myLockedInTime = false;
                if (data.myEntityData != null)
                {
                    entity.myLockedInTime = data.myEntityData.GetValue<bool>(data.myModelInstances[i].myInstanceName, "TemporalityFielded", false);
                    // A time-locked entity marks its instance so it is not reversed.
                    if (entity.myLockedInTime == true)
                    {
                        instance.myNOReverseFlag = true;
                    }
                }
                entity.mysIsAirBoundFlag = true;
                entity.myPosition = orientationMatrix.Translation;
                entity.SetInstance(instance);

                // Only entities with at least one object image are added to the marker list; every
                // image is loaded as a texture.
                if (data.myModelInstances[i].myModel.myObjectImages != null && data.myModelInstances[i].myModel.myObjectImages.Count > 0)
                {
                    List<string> names = data.myModelInstances[i].myModel.myObjectImages;
                    for (int j = 0; j < names.Count; ++j)
                    {
                        entity.AddImage(someContent.Load<Texture2D>(names[j]));
                    }
                    Root.Instance.myGameObjects.myGameObjectsWithMarkers.Add(entity);
                }

                if (data.myModelInstances[i].myModel.myObjectSounds != null)
                {
                    List<Common.Audio.AudioComponent> sounds = data.myModelInstances[i].myModel.myObjectSounds;
                    for (int j = 0; j < sounds.Count; ++j)
                    {
                        entity.SetAudio(sounds[j]);
                    }
                }
                // The collision instance is renamed to the entity name; both come from the same
                // instance name.
                entity.myMeshDataInstance = colMeshDataInstance;
                if (entity.myMeshDataInstance != null)
                {
                    entity.myMeshDataInstance.myName = entity.myName;
                }

                // Lasers start at the instance's translation and reach 200 units. They attach to
                // the child node named by ChildNode, which defaults to "laser_sphere", and take
                // Offset and Direction from entity data, both defaulting to zero.
                bool hasLaser = data.myEntityData != null && data.myEntityData.GetValue<bool>(data.myModelInstances[i].myInstanceName, "HasLaser", false);

                if (hasLaser)
                {
                    Vector3 offset = data.myEntityData.GetValue<Vector3>(data.myModelInstances[i].myInstanceName, "Offset", Vector3.Zero);
                    Vector3 dir = data.myEntityData.GetValue<Vector3>(data.myModelInstances[i].myInstanceName, "Direction", Vector3.Zero);
                    string childNodeString = data.myEntityData.GetValue<string>(data.myModelInstances[i].myInstanceName, "ChildNode", "laser_sphere");
                    Root.Instance.myGameObjects.AddLaser(new Effects.Laser(entity, instance.myOrientation.Translation, dir, offset, 200.0f, instance.myOrientation, instance.myHierarachy.GetChildById(childNodeString)));
                }

                // Rotation targets start at BaseRotation. The matching child node gets an override
                // of that many radians about Y, and the target is registered by instance name.
                bool rotTarget = data.myEntityData != null && data.myEntityData.GetValue<bool>(data.myModelInstances[i].myInstanceName, "myIsRotTarget", false);
                
                if (rotTarget)
                {
                    RotTarget target = new RotTarget();
                    target.myInstanceName = data.myModelInstances[i].myInstanceName;
                    target.myChildName = data.myEntityData.GetValue<string>(data.myModelInstances[i].myInstanceName, "ChildNode", "");
                    target.myStartValue = data.myEntityData.GetValue<float>(data.myModelInstances[i].myInstanceName, "BaseRotation", 0);
                    target.myMaxValue = data.myEntityData.GetValue<float>(data.myModelInstances[i].myInstanceName, "MaxRotation", 0);
                    target.myMinValue = data.myEntityData.GetValue<float>(data.myModelInstances[i].myInstanceName, "MinRotation", 0);
                    target.myCurrentValue = target.myStartValue;
                    target.myIsLooping = data.myEntityData.GetValue<bool>(data.myModelInstances[i].myInstanceName, "myIsLooping", false);
                    target.myRotateSound = data.myEntityData.GetValue<string>(data.myModelInstances[i].myInstanceName, "myRotateSound", null);
                    instance.AdjustOverRide(target.myChildName, Matrix.CreateRotationY(target.myStartValue));
                    Root.Instance.myRotTargets.AddRotTarget(target.myInstanceName, target);
                }

                // Entities flagged AnimationAtEnd play their animation starting from the
                // animation's length, with false as the last argument.
                if (data.myEntityData != null && data.myEntityData.GetValue<bool>(instance.myInstanceName, "AnimationAtEnd", false))
                {
                    entity.PlayAnimation(instance.GetAnimationLength(), 0, false);
                }
            }
            
            // Only spot and point lights are added; other light types are skipped. Position comes
            // from M41–M43, which is the translation row of an XNA matrix.
            for (int i = 0; i < data.myLightInstances.Count; ++i)
            {
                LightInstance instance;
                if (data.myLightInstances[i].myLight.myLightType == LightType.SPOT_LIGHT)
                {
                    instance = new Nemesis3D.LightInstance(
                        data.myLightInstances[i].myLight,
                        data.myLightInstances[i].myOrientation);

                    Vector3 pos = new Vector3(data.myLightInstances[i].myOrientation.M41, data.myLightInstances[i].myOrientation.M42, data.myLightInstances[i].myOrientation.M43);

                    instance.myPosition = pos;
                    instance.myMatrix = data.myLightInstances[i].myOrientation;

                    Core.Instance.myLogicRenderer.myScene.AddLightInstance(instance);
                }
                else if (data.myLightInstances[i].myLight.myLightType == LightType.POINT_LIGHT)
                {
                    instance =
                        new LightInstance(
                            data.myLightInstances[i].myLight,
                            data.myLightInstances[i].myOrientation);

                    Vector3 pos = new Vector3(data.myLightInstances[i].myOrientation.M41, data.myLightInstances[i].myOrientation.M42, data.myLightInstances[i].myOrientation.M43);

                    instance.myPosition = pos;
                    instance.myMatrix = data.myLightInstances[i].myOrientation;

                    Core.Instance.myLogicRenderer.myScene.AddLightInstance(instance);
                }
            }

            // Area, data and time triggers are added to the shared dictionary by name, in that
            // order.
            for (int i = 0; i < data.myAreaTriggers.Count(); ++i)
            {
                Common.Root.Instance.myTriggerDictionary.myTriggers.Add(data.myAreaTriggers.myAreaTriggers[i].GetName(), data.myAreaTriggers.myAreaTriggers[i]);
            }
            for (int i = 0; i < data.myDataTriggers.Count(); ++i)
            {
                Common.Root.Instance.myTriggerDictionary.myTriggers.Add(data.myDataTriggers.myDataTriggers[i].GetName(), data.myDataTriggers.myDataTriggers[i]);
            }
            for (int i = 0; i < data.myTimeTriggers.Count(); ++i)
            {
                Common.Root.Instance.myTriggerDictionary.myTriggers.Add(data.myTimeTriggers.myTimeTriggers[i].GetName(), data.myTimeTriggers.myTimeTriggers[i]);
            }
            // The containers are published on Root and restored after registration; Update and
            // PerformFrame later read the time trigger container from Root.
            Common.Root.Instance.myAreaTriggerContainer = data.myAreaTriggers;
            Common.Root.Instance.myDataTriggerContainer = data.myDataTriggers;
            Common.Root.Instance.myTimeTriggerContainer = data.myTimeTriggers;

            Common.Root.Instance.myAreaTriggerContainer.Restore();
            Common.Root.Instance.myDataTriggerContainer.Restore();
            Common.Root.Instance.myTimeTriggerContainer.Restore();

            // The level's walking plane is added as a global height mesh with an identity matrix,
            // so its vertices are used in world space as stored.
            Root.Instance.myMap.AddGetYGlobal(new MeshDataInstance(data.myWalkingPlaneMesh, null, Matrix.Identity, false, false));
        }



        /// <summary>
        /// First phase of a logic step: command, platform, player and bullet inputs are collected
        /// before anything is resolved.
        /// </summary>
        private void GatherInputs()
        {
            Root.Instance.myCommandHandler.Update(true);
            Root.Instance.myPlatformHandler.Update(Common.Root.Instance.myFrameTime, true);
            myCurrentInGamePlayer.CollectInput(Common.Root.Instance.myFrameTime, true);
            Root.Instance.myBulletManager.GatherInputs();
        }

        /// <summary>
        /// Second phase: advances the map by one fixed frame time.
        /// </summary>
        private void UpdateWorld()
        {
            Root.Instance.myMap.Update(Common.Root.Instance.myFrameTime);
        }

        /// <summary>
        /// Third phase. Dynamic objects, timed effects, bullets and the player resolve their
        /// inputs, and then dynamic objects and bullets are resolved.
        /// </summary>
        private void ResolveInputs()
        {
            // GameObject_DynamicWithPhysics resolution
            Root.Instance.myGameObjects.ResolveDynamicInputs(1);

            // TimeEffect resolution
            if (!Root.Instance.myTimedGameEffects.Update(1))
            {
                myCurrentInGamePlayer.myPlayerAvatar.Kill("A Timeclone was burnt to crisp");
            }

            // Bullets resolving
            Root.Instance.myBulletManager.ResolveInput();

            // Player updating
            myCurrentInGamePlayer.ResolveInputs(Common.Root.Instance.myFrameTime, true);

            Root.Instance.myGameObjects.ResolveDynamic(Common.Root.Instance.myFrameTime);
            Root.Instance.myBulletManager.Resolve(1);
        }

        /// <summary>
        /// Fourth phase. It returns the player's Update result, and Update negates it, so false
        /// means the player died in this step. Game objects, time triggers, area triggers and
        /// shooters then advance at the current time.
        /// </summary>
        private bool PerformFrame()
        {
            bool dieing = true;
            // Update avatar
            if (!myCurrentInGamePlayer.Update(Common.Root.Instance.myFrameTime))
            {
                dieing = false;
            }

            Root.Instance.myGameObjects.Update(Common.Root.Instance.myFrameTime);

            Common.Root.Instance.myTimeTriggerContainer.Update(Common.Root.Instance.myCurrentTime, true, true);

            myCurrentInGamePlayer.IntersectAreaTriggers(Common.Root.Instance.myCurrentTime, true, true);

            Root.Instance.myShooterManager.Update(1);

            Root.Instance.myBulletManager.myPlayer = myCurrentInGamePlayer;
            
            return dieing;
        }

        public void DoReset()
        {
            // Only sets the reset flag; Update clears it at its start.
            shouldResetFlag = true;
        }
        
        /// <summary>
        /// Runs fixed logic steps from real elapsed time, then handles requests and updates timers,
        /// effects, GUI and journal once per call.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScale();

            bool spawnRequested = false;
            bool dieing = false;
            bool timewarpRequested = false;

            bool menuRequested = false;

            this.shouldResetFlag = false;
            this.myIsClearingLevel = false;

            // The current time is derived from the frame counter before the early return, so it is
            // refreshed even when this call does no work.
            Common.Root.Instance.myCurrentTime = Common.Root.Instance.myCurrentFrame * Common.Root.Instance.myFrameTime;

            if (myHasUpdatedFlag)
            {
                return;
            }

            // Elapsed real time in seconds; audio, timed effects, the GUI and the journal use this
            // value, not the fixed step.
            float frameTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            Root.Instance.myAudioManager.Update(frameTime);

            myLogicLeftOverTime = myLogicLeftOverTime + frameTime;

            int logicCount = 0;
            // Fixed-step accumulator. Example: with a 1/60 s step and 0.04 s elapsed, the loop
            // runs twice and carries about 0.0067 s over. An exact multiple leaves one step
            // pending because the test is strictly greater.
            while (myLogicLeftOverTime > Common.Root.Instance.myFrameTime)
            {
                // The time of the frame about to run is set before the step; the frame counter
                // catches up after PerformFrame.
                Common.Root.Instance.myCurrentTime = (Common.Root.Instance.myCurrentFrame + 1) * Common.Root.Instance.myFrameTime;

                logicCount++;
                myLogicLeftOverTime = myLogicLeftOverTime - Common.Root.Instance.myFrameTime;

                Root.Instance.myInputManager.Update(Common.Root.Instance.myFrameTime, true);
                Input.InputState aState = Root.Instance.myInputManager.GetState();

                GatherInputs();

                UpdateWorld();

                ResolveInputs();

                Nemesis3D.CameraInstance cameraInstance = Core.Instance.myLogicRenderer.myScene.GetCameraInstance();

                // Overwritten on every step, so only the last step's result decides death below.
                dieing = !PerformFrame();

                Common.Root.Instance.myCurrentFrame++;

                // Requests from any step in this call are kept. Time warp and clone spawning also
                // require the matching AllowedInput permission.
                if (aState.toggleTimeWarpRequested && Root.Instance.AllowedInput.EnterTimeEdit)
                {
                    timewarpRequested = true;
                }

                if (aState.requestReset)
                {
                    shouldResetFlag = true;
                }

                if (aState.openMenuRequested)
                {
                    menuRequested = true;
                }

                if (aState.spawnTimelineRequested && Root.Instance.AllowedInput.SpawnClone)
                {
                    spawnRequested = true;
                }

                if (aState.debugGUIToggleRequested)
                {
                    myRenderGUIFlag = !myRenderGUIFlag;
                }

                // Saves the input recording under the content root as Recordings/<level
                // name>.recording.
                if (aState.saveRecordingRequested)
                {
                    Segments.RecordingManager.Save(System.IO.Path.Combine(myContent.RootDirectory, "Recordings/" + myLevel.myEnData.myLevelName + ".recording"));
                }
            }

            // Tracks the highest frame reached so far.
            if (Common.Root.Instance.myCurrentFrame > Common.Root.Instance.myCurrentFurthestFrame)
            {
                Common.Root.Instance.myCurrentFurthestFrame = Common.Root.Instance.myCurrentFrame;
            }

            // Only one request is acted on, in this priority: death, time warp, spawn, menu,
            // reset.
            if (dieing)
            {
                Root.Instance.myModeStack.Push(new DeathMode(myCurrentInGamePlayer, myCurrentInGamePlayer.myDeathCause));
                // The first-death message "Text_0" is shown once per player profile, because
                // myHasDiedFlag is never cleared here.
                if (myCurrentPlayer.myHasDiedFlag == false)
                {
                    Root.Instance.myMessageBoxDatabase.Display("Text_0");
                    myCurrentPlayer.myHasDiedFlag = true;
                }
            }
            else if (timewarpRequested)
            {
                Root.Instance.myModeStack.Push(new TimeScaleMode(myCurrentInGamePlayer, myRenderGUIFlag));
            }
            else if (spawnRequested)
            {
                // A failed spawn plays a failure sound and hands the reason back to the player.
                Player.SpawnResposnes result = myCurrentInGamePlayer.SpawnCharacter(0.0f);
                if (result == Player.SpawnResposnes.SUCCESS)
                {
                    Root.Instance.myCommandHandler.SpawnNewAvatar(myCurrentInGamePlayer);
                    Root.Instance.myAudioManager.PlaySound("Spawning Avatar");
                }
                else
                {
                    Root.Instance.myAudioManager.PlaySound("Spawn Avatar Failed");
                    myCurrentInGamePlayer.SpawnFailed(result);
                }
            }
            else if (menuRequested)
            {
                Root.Instance.myModeStack.Push(new ExitMenuMode(myCurrentInGamePlayer));
            }
            else if (shouldResetFlag)
            {
                // Resets the command handler, adds a reset post effect and points the camera along
                // the avatar's forward direction.
                int value;
                Root.Instance.myCommandHandler.Reset(out value);
                Core.Instance.myLogicRenderer.AddPostEffect(new Nemesis3D.Effects.ResetEffect(), true);
                myCurrentInGamePlayer.myPlayerCamera.SetDirection(myCurrentInGamePlayer.myPlayerAvatar.myAvatar.myAvatarInstance.GetOrientation().Forward);
            }

            // The scene advances by the total fixed time consumed in this call. Example: 2 steps
            // of 1/60 s give 1/30 s, and nothing advances when no step ran.
            if (logicCount > 0)
            {
                Core.Instance.myLogicRenderer.Update(logicCount * Common.Root.Instance.myFrameTime);
            }

            if (logicCount > 0)
            {
                Root.Instance.myGameObjects.UpdateAnimated();
            }
            Root.Instance.myTimers.Update();

            Root.Instance.myTimedEffects.Update(frameTime);

            if (myRenderGUIFlag)
            {
                Root.Instance.myGuiManager.Update(frameTime);
            }

            Root.Instance.myMap.RenderDebug();

            Root.Instance.myJournalManager.Update(myCurrentInGamePlayer.myPlayerCamera.myOldFollowPos,
                myCurrentInGamePlayer.myPlayerCamera.myOldTargetPos - myCurrentInGamePlayer.myPlayerCamera.myOldFollowPos, frameTime);

            myHasUpdatedFlag = true;
        }

        /// <summary>
        /// Keyboard state from the previous Render; it starts with no keys down.
        /// </summary>
        KeyboardState lastState;
         
        public void Render(GameTime gameTime)
        {
            KeyboardState t = Keyboard.GetState();

            // O and P act on key release (up now, down last frame), so each press changes exposure
            // exactly once.
            if (t.IsKeyUp(Keys.O) && lastState.IsKeyDown(Keys.O))
            {
                myAutoExposure -= 0.025f;
                Core.Instance.SetAutoExposure(myAutoExposure);
            }
            if (t.IsKeyUp(Keys.P) && lastState.IsKeyDown(Keys.P))
            {
                myAutoExposure += 0.025f;
                Core.Instance.SetAutoExposure(myAutoExposure);
            }

            lastState = t;

            float frameTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            long memUse = System.GC.GetTotalMemory(false);

            // The cast binds before the division, so seconds are truncated first. Example: 125.7 s
            // gives 125, which shows as "02:05".
            int time_in_minutes = (int)Common.Root.Instance.myCurrentTime / (60);
            int time_in_seconds = (int)Common.Root.Instance.myCurrentTime % (60);

            if (myMinutes != time_in_minutes || mySeconds != time_in_seconds)
            {
                myTime = String.Format("{0:00}:{1:00}", time_in_minutes, time_in_seconds);
                myMinutes = time_in_minutes;
                mySeconds = time_in_seconds;
            }

            if (myRenderGUIFlag)
            {
                // Draws the timer back at (10,10) at its texture size, then the time text, then
                // the timer front over both.
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                    new Vector2(10.0f, 10.0f),
                    new Vector2(
                    myTimerBlock.Bounds.Width,
                    myTimerBlock.Bounds.Height),
                    myTimerBlock,
                    Color.White);

                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(78.0f, 82.0f), myTime, myTimeFont, myTextColor);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                    new Vector2(10.0f, 10.0f),
                    new Vector2(
                    myTimerFront.Bounds.Width,
                    myTimerFront.Bounds.Height),
                    myTimerFront,
                    Microsoft.Xna.Framework.Color.White,
                    0.0f,
                    2);
            }
            

            // The camera data is handed to the render target before game objects output their
            // render data and the frame is rendered with portal culling.
            Core.Instance.myLogicRenderer.myRenderProcessTarget.SetCameraData(new CameraStruct(Core.Instance.myLogicRenderer.myScene.GetCameraInstance()));

            Root.Instance.myGameObjects.OutputForRender();

            Core.Instance.myLogicRenderer.RenderFrame(null, null, frameTime, RenderingType.NORMAL, CullingType.PORTALS);

            // Allows the next Update to run its logic.
            myHasUpdatedFlag = false;
        }
    }
}
