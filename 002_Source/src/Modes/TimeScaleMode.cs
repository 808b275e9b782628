/*
 * Runs the time-edit mode. The world is frozen at the frame where the mode began, and player input
 * scrubs the simulation backwards or forwards one fixed frame at a time, between the player's
 * spawn frame and that freeze frame. Update scales real elapsed time by the input's warp factor
 * into a signed backlog and steps the shared Root frame counter, running gather, world, resolve
 * and perform phases for each step, then refreshes animation, GUI and the on-screen timer. Render
 * clears the flag that Update sets, so Update does its work at most once per rendered frame.
 * Leaving the mode, by exiting or by spawning a new timeline, truncates recorded streams at the
 * current frame and pops this mode off the mode stack.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using Nemesis3D.Effects;
using Microsoft.Xna.Framework.Content;
using Common;

using EuphoriaGame.Segments;
using EuphoriaGame.Player;
using EuphoriaGame.Input;
using EuphoriaGame.TimedEffects;
using EuphoriaGame.Gui;

using Microsoft.Xna.Framework.Audio;

namespace EuphoriaGame.Modes
{
    public class TimeScaleMode : Mode
    {
        /// <summary>
        /// Timer text color; the constructor sets it to an opaque light blue (77, 211, 255).
        /// </summary>
        private Color myTextColor = new Color();
        InGamePlayer myIngamePlayer;
        List<ImageSegment> myImageSegments = new List<ImageSegment>();
        /// <summary>
        /// Set at the end of Update and cleared by Render, so repeated Update calls between two
        /// renders return at once.
        /// </summary>
        bool myHasUpdatedFlag;
        /// <summary>
        /// Frame number when time editing began, and again after a game reset. The stepping loop
        /// never moves the frame past it, and time cost and the GUI offset are measured from it.
        /// </summary>
        int myFreezeFrame;
        SpriteFont myTimeFont;
        /// <summary>
        /// Time in seconds at which triggers are evaluated for the latest step: for a forward step
        /// from frame f it is (f + 1) * frame time, for a backward step (f - 1) * frame time.
        /// </summary>
        float myEvaluatingTime;
        /// <summary>
        /// Signed backlog of warp-scaled seconds not yet turned into frame steps; positive means
        /// forward, negative backward.
        /// </summary>
        float myLeftOverElapsedTime;
        bool myRenderGUIFlag = true;
        Texture2D myTimerBlock;
        Texture2D myTimerFront;
        /// <summary>
        /// Together with myIsBackWardForward, remembers the direction of the last step so the warp
        /// cue restarts only when the direction changes.
        /// </summary>
        bool myIsMovingForward;
        bool myIsBackWardForward;
        /// <summary>
        /// Currently playing forward or backward warp cue, or null.
        /// </summary>
        Cue mySound;

        public TimeScaleMode(InGamePlayer aPlayer, bool aRenderGUIMode)
        {
            // Clears pending timed effects before the mode's own tone-mapping fader is added
            // below.
            Root.Instance.myTimedEffects.EventClear();

            myRenderGUIFlag = aRenderGUIMode;

            myTextColor.R = 77;
            myTextColor.G = 211;
            myTextColor.B = 255;
            myTextColor.A = 255;
            myIngamePlayer = aPlayer;
            // The frame at entry becomes the upper limit for scrubbing.
            myFreezeFrame = Common.Root.Instance.myCurrentFrame;

            myTimeFont = Root.Instance.myContentManager.Load<SpriteFont>("Gfx\\Fonts\\TimeFont");
            myTimerBlock = Core.Instance.myContent.Load<Texture2D>(@"gfx\Gui\ui\Timer_Back");
            myTimerFront = Core.Instance.myContent.Load<Texture2D>(@"gfx\Gui\ui\Timer_Front");
            Common.Root.Instance.AddGuiTexture(myTimerBlock);
            Common.Root.Instance.AddGuiTexture(myTimerFront);

            // Adds a tone-mapping fader for the time-edit colour grading; the exit paths add the
            // same fader with its last argument set to true.
            Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, "gfx\\Colorgradings\\TimeScaleMode", false));

            Root.Instance.myAudioManager.PlaySound("EnteringTimewarp");
            // Game audio stays paused while editing; leaving the mode resumes it only when the
            // current frame is close to the freeze frame.
            Root.Instance.myAudioManager.Pause();
        }

        public void Render(GameTime gameTime)
        {
            float tElapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            // The GUI flag only chooses between normal and NO_GUI rendering; portal culling is
            // used either way.
            if (myRenderGUIFlag)
            {
                Core.Instance.myLogicRenderer.RenderFrame(null, null, tElapsedTime, RenderingType.NORMAL, CullingType.PORTALS);
            }
            else
                Core.Instance.myLogicRenderer.RenderFrame(null, null, tElapsedTime, RenderingType.NO_GUI, CullingType.PORTALS);

            // Allows the next Update to run.
            myHasUpdatedFlag = false;
        }

        private void HandleInput(ref float aElapsedTime)
        {
            InputState state = Root.Instance.myInputManager.GetState();

            // Camera rotation is scaled by the fixed frame time, not by aElapsedTime, so camera
            // speed does not depend on the warp factor.
            myIngamePlayer.myPlayerCamera.Rotate(-state.cameraRotation.X * 3.0f * Common.Root.Instance.myFrameTime,
                -state.cameraRotation.Y * 3.0f * Common.Root.Instance.myFrameTime);
            myIngamePlayer.myPlayerCamera.Update(Common.Root.Instance.myFrameTime);

            // Scales real time by the warp factor: a negative factor makes the backlog negative
            // and steps backwards, and zero freezes the world. For example, 0.016 s with a factor
            // of -2 adds -0.032 s.
            aElapsedTime = aElapsedTime * state.elapsedTimeTimeWarp;
        }

        public void ModeFinished()
        {
            Root.Instance.myTimedEffects.EventClear();
            Root.Instance.myModeStack.Pop();
        }

        public void FailedExit(SpawnResposnes response)
        {
            myIngamePlayer.SpawnFailed(response);
        }

        /// <summary>
        /// Ratio of the current frame to the freeze frame, e.g. frame 50 of 200 gives 0.25; with a
        /// freeze frame of 0 the float division gives Infinity or NaN instead of throwing.
        /// </summary>
        private float GetTimeLinePercentage()
        {
            return (float)Common.Root.Instance.myCurrentFrame / (float)myFreezeFrame;
        }

        /// <summary>
        /// First phase of a step: all inputs are collected before anything is resolved.
        /// aFrameStartTime is the frame the step is evaluated at, and aElapsedFrame is its signed
        /// size.
        /// </summary>
        private void GatherInputs(int aFrameStartTime, int aElapsedFrame)
        {
            if (aElapsedFrame != 0)
            {
                // The second argument tells the command handler whether the step runs forward.
                Root.Instance.myCommandHandler.Evaluate(aFrameStartTime, aElapsedFrame > 0, false, false);
            }

            // Platforms get a signed time, so they move back on a backward step.
            Root.Instance.myPlatformHandler.Update(aElapsedFrame * Common.Root.Instance.myFrameTime, false);
            // With false, InGamePlayer.CollectInput skips gathering and PhysMove for every avatar.
            myIngamePlayer.CollectInput(Common.Root.Instance.myFrameTime, false);
            Root.Instance.myBulletManager.GatherInputs();
        }

        private void UpdateWorld(float aElapsedFrame)
        {
            Root.Instance.myMap.Update(Common.Root.Instance.myFrameTime * aElapsedFrame);
        }

        /// <summary>
        /// Third phase: dynamic objects, timed game effects and bullets get the frame count as an
        /// int, while the player and dynamic resolve get it as signed seconds.
        /// </summary>
        private void ResolveInputs(float aElapsedFrame)
        {
            Root.Instance.myGameObjects.ResolveDynamicInputs((int)aElapsedFrame);
            Root.Instance.myTimedGameEffects.Update((int)aElapsedFrame);
            Root.Instance.myBulletManager.ResolveInput();

            myIngamePlayer.ResolveInputs(Common.Root.Instance.myFrameTime * aElapsedFrame, false);
            Root.Instance.myGameObjects.ResolveDynamic(Common.Root.Instance.myFrameTime * aElapsedFrame);
            Root.Instance.myBulletManager.Resolve((int)aElapsedFrame);
        }

        /// <summary>
        /// Last phase: time and area triggers are evaluated at myEvaluatingTime, with aElapsedFrame
        /// &gt;= 0 passed as the forward flag.
        /// </summary>
        private void PerformFrame(float aElapsedFrame)
        {
            myIngamePlayer.Update(Common.Root.Instance.myFrameTime * aElapsedFrame);

            Root.Instance.myGameObjects.Update(aElapsedFrame * Common.Root.Instance.myFrameTime);
            Common.Root.Instance.myTimeTriggerContainer.Update(myEvaluatingTime, false, aElapsedFrame >= 0);
            myIngamePlayer.IntersectAreaTriggers(myEvaluatingTime, false, aElapsedFrame >= 0);
            Root.Instance.myShooterManager.Update((int)aElapsedFrame);
        }

        public void Update(GameTime gameTime)
        {
            // Runs only once between two Render calls.
            if (myHasUpdatedFlag)
                return;

            //// Input
            Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, true);

            //// Calculate the total ellapsed gametime that has passed. Is used for calculation of how much time really has passed (not time-scaled).
            float tElapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            // Accumulates unscaled real time spent in this mode.
            Common.Root.Instance.myCurrentGameTimeInTimeScaleMode += tElapsedTime;

            // After this call tElapsedTime holds warp-scaled seconds.
            HandleInput(ref tElapsedTime);

            myLeftOverElapsedTime += tElapsedTime;

            //// If the game is frozen (no input from the user), re-evaluate all time sensitive triggers at the current time to get the UI right:
            if (tElapsedTime == 0.0f)
            {
                // Stops any warp cue while frozen; the trigger update below runs with time edit
                // mode switched on and then off again.
                if (mySound != null)
                {
                    mySound.Stop(AudioStopOptions.AsAuthored);
                    mySound = null;
                }

                Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = true;
                Common.Root.Instance.myTimeTriggerContainer.Update(Common.Root.Instance.myCurrentTime, false, false);
                Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = false;
            }

            int tTotalElapsedFrame = 0;

            // Queues the radial blur post effect on each update; its SpeedFactor parameter is set
            // per step below.
            Core.Instance.myLogicRenderer.AddPostEffect(new GenericInstantPostEffect(null, "RadialBlur"), true);
            //// Start stepping the game, do calculations backwards or forwards until left over time has accumulated.
            bool resetGame = false;
            // Steps one frame while more than a frame's worth of time is pending, so any remainder
            // below one frame carries over to the next Update. Example with a frame time of 0.02
            // s: a backlog of 0.05 s gives two forward steps and leaves 0.01 s.
            while (Math.Abs(myLeftOverElapsedTime) > Common.Root.Instance.myFrameTime)
            {
                InputState tState = Root.Instance.myInputManager.GetState();
                Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["SpeedFactor"].SetValue(tState.elapsedTimeTimeWarp);

                // Time edit mode stays on for the whole step and is switched off after it;
                // InGamePlayer.Intersects applies no damage while it is on.
                Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = true;

                //// Determine how many frames we should move.
                int tMoveFrame = 1;
                float tDiffTime = Common.Root.Instance.myFrameTime;
                // The sign of the backlog picks the direction, and subtracting tDiffTime always
                // moves the backlog toward zero.
                if (myLeftOverElapsedTime < 0.0f)
                {
                    tMoveFrame = -tMoveFrame;
                    tDiffTime = -Common.Root.Instance.myFrameTime;
                }
                myLeftOverElapsedTime -= tDiffTime;

                // Playing sounds
                if (tMoveFrame == 1)
                {
                    // A new cue starts only on a change of direction, so continuous scrubbing
                    // keeps one cue playing.
                    if (!myIsMovingForward)
                    {
                        if (mySound != null)
                        {
                            mySound.Stop(AudioStopOptions.AsAuthored);
                            mySound = null;
                        }
                        mySound = Root.Instance.myAudioManager.PlayAndGetSound("Forward Time warp");
                    }
                    myIsMovingForward = true;
                    myIsBackWardForward = false;
                }
                else if (tMoveFrame == -1)
                {
                    if (!myIsBackWardForward)
                    {
                        if (mySound != null)
                        {
                            mySound.Stop(AudioStopOptions.AsAuthored);
                            mySound = null;
                        }
                        mySound = Root.Instance.myAudioManager.PlayAndGetSound("Backward Time warp");
                    }

                    myIsMovingForward = false;
                    myIsBackWardForward = true;
                }
                else
                {
                    if (mySound != null)
                    {
                        mySound.Stop(AudioStopOptions.AsAuthored);
                        mySound = null;
                    }
                }

                //// tActualFrame number that I'm going to eval the triggers at.
                int tStartFrame = Common.Root.Instance.myCurrentFrame;
                // Tries the move, clamps the frame to the range from spawn frame + 1 up to the
                // freeze frame, measures the real move and restores the frame; the counter itself
                // is advanced only after the step runs. Example: at freeze frame 300, a forward
                // move gives min(301, 300) = 300, so tElapsedFrame is 0.
                int tWorkingFrame = Common.Root.Instance.myCurrentFrame;
                Common.Root.Instance.myCurrentFrame += tMoveFrame;
                Common.Root.Instance.myCurrentFrame = Math.Min(myFreezeFrame, Common.Root.Instance.myCurrentFrame);
                Common.Root.Instance.myCurrentFrame = Math.Max(myIngamePlayer.mySpawnFrame + 1, Common.Root.Instance.myCurrentFrame);
                int tElapsedFrame = Common.Root.Instance.myCurrentFrame - tStartFrame;
                Common.Root.Instance.myCurrentFrame = tWorkingFrame;

                // At either limit the backlog is dropped, which ends the loop, and the blur's
                // speed factor is zeroed.
                if (tElapsedFrame == 0)
                {
                    myLeftOverElapsedTime = 0.0f;
                    Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["SpeedFactor"].SetValue(0.0f);
                }

                int tCurrentFrame = Common.Root.Instance.myCurrentFrame;
                // At frame 100, a backward step passes frame 99 to GatherInputs and evaluates at
                // 99 * frame time; a forward step passes frame 100 and evaluates at 101 * frame
                // time.
                if (tElapsedFrame < 0)
                {
                    tCurrentFrame--;
                    myEvaluatingTime = tCurrentFrame * Common.Root.Instance.myFrameTime;
                }
                else
                {
                    myEvaluatingTime = (tCurrentFrame + 1) * Common.Root.Instance.myFrameTime;
                }
                // The shared current time is updated even when no step is taken.
                Common.Root.Instance.myCurrentTime = myEvaluatingTime;

                //// Perform a simulation step. Game logic execution is delayed until after everyone input have been collected.
                if (tElapsedFrame != 0)
                {
                    GatherInputs(tCurrentFrame, tElapsedFrame);
                    UpdateWorld(tElapsedFrame);
                    ResolveInputs(tElapsedFrame);
                    PerformFrame(tElapsedFrame);
                }

                tTotalElapsedFrame += tElapsedFrame;
                // The frame counter is advanced only now, by the clamped amount.
                Common.Root.Instance.myCurrentFrame += tElapsedFrame;

                Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = false;

                // A reset request is remembered and handled at the very end of Update.
                if (Root.Instance.myCommandHandler.mySegmentHandler.ExecuteReset)
                {
                    resetGame = true;
                }
            }

            //// Update loop.
            Core.Instance.myLogicRenderer.Update(tTotalElapsedFrame * Common.Root.Instance.myFrameTime);

            // Animation, render output, timers and timed effects run once per Update with real
            // time, not once per step.
            Root.Instance.myGameObjects.UpdateAnimated();
            Root.Instance.myGameObjects.OutputForRender();
            Root.Instance.myTimers.Update();
            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);

            // Shows the spawn cost at the current distance behind the freeze frame; InGamePlayer
            // turns frames into cost as 10 + frames * frame time * 2.
            myIngamePlayer.SetTimeCost(myFreezeFrame - Common.Root.Instance.myCurrentFrame);
            //// Behaviour
            InputState state = Root.Instance.myInputManager.GetState();
            // Toggles GUI rendering for Render and for the timer drawing below.
            if (state.debugGUIToggleRequested)
            {
                myRenderGUIFlag = !myRenderGUIFlag;
            }

            // Exiting needs permission from AllowedInput; the recorded future is discarded from
            // the current frame on.
            if (state.toggleTimeWarpRequested && Root.Instance.AllowedInput.ExitTimeEdit)
            {
                if (mySound != null)
                {
                    mySound.Stop(AudioStopOptions.AsAuthored);
                    mySound = null;
                }

                // Pops this mode before the exit fader is added.
                Root.Instance.myTimedEffects.EventClear();
                Root.Instance.myModeStack.Pop();

                Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, "gfx\\Colorgradings\\TimeScaleMode", true));
                // Triggers, animation and the active avatar's stream are cut at the current frame.
                // Later avatars that share the name prefix (the name minus its last character), up
                // to myMaxCurrentAvatar, are cleared.
                Root.Instance.myCommandHandler.TruncateTriggerAndAnimationStreams(Common.Root.Instance.myCurrentFrame);
                Root.Instance.myCommandHandler.mySegmentHandler.TruncateAvatar(myIngamePlayer.myPlayerAvatar.myAvatar.myName, Common.Root.Instance.myCurrentFrame);
                Root.Instance.myCommandHandler.mySegmentHandler.ClearFutureAvatars(myIngamePlayer.myPlayerAvatar.myAvatar.myName.Substring(0, myIngamePlayer.myPlayerAvatar.myAvatar.myName.Length - 1), 
                    (myIngamePlayer.myMaxCurrentAvatar), Common.Root.Instance.myCurrentFrame);
                // The time score is recomputed from the initial score rather than adjusted from
                // the current one.
                myIngamePlayer.SetTimeScore(myIngamePlayer.myInitialTimeScore -
                    Root.Instance.myCommandHandler.mySegmentHandler.CalclateTimeScoreDelta());

                Root.Instance.myAudioManager.PlaySound("Exiting Timewarp");

                // Within 5 frames of the freeze frame the paused audio resumes; further back it is
                // stopped.
                if (Math.Abs(Common.Root.Instance.myCurrentFrame - myFreezeFrame) < 5)
                {
                    Root.Instance.myAudioManager.Resume();
                }
                else
                    Root.Instance.myAudioManager.Stop();
            }
            else if (state.spawnTimelineRequested && Root.Instance.AllowedInput.SpawnCloneInTimeEdit)
            {
                if (mySound != null)
                {
                    mySound.Stop(AudioStopOptions.AsAuthored);
                    mySound = null;
                }
                // Cost grows with the number of frames between the freeze frame and the current
                // frame; SpawnCharacter deducts it on success.
                SpawnResposnes tResponse = myIngamePlayer.SpawnCharacter(myFreezeFrame - Common.Root.Instance.myCurrentFrame);
                if (tResponse == SpawnResposnes.SUCCESS)
                {
                    // On success the exit steps above are repeated, and then the command handler
                    // spawns the new avatar.
                    Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, "gfx\\Colorgradings\\TimeScaleMode", true));
                    Root.Instance.myTimedEffects.EventClear();
                    Root.Instance.myModeStack.Pop();

                    Root.Instance.myCommandHandler.TruncateTriggerAndAnimationStreams(Common.Root.Instance.myCurrentFrame);

                    Root.Instance.myCommandHandler.mySegmentHandler.ClearFutureAvatars(myIngamePlayer.myPlayerAvatar.myAvatar.myName.Substring(0, myIngamePlayer.myPlayerAvatar.myAvatar.myName.Length - 1),
                        (myIngamePlayer.myMaxCurrentAvatar), Common.Root.Instance.myCurrentFrame);

                    myIngamePlayer.SetTimeScore(myIngamePlayer.myInitialTimeScore -
                        Root.Instance.myCommandHandler.mySegmentHandler.CalclateTimeScoreDelta());

                    Root.Instance.myCommandHandler.SpawnNewAvatar(myIngamePlayer);

                    if (Math.Abs(Common.Root.Instance.myCurrentFrame - myFreezeFrame) < 5)
                    {
                        Root.Instance.myAudioManager.Resume();
                    }
                    else
                        Root.Instance.myAudioManager.Stop();
                    
                    Root.Instance.myAudioManager.PlaySound("Spawning Avatar");
                } 
                else
                {
                    Root.Instance.myAudioManager.PlaySound("Spawn Avatar Failed");
                    // Shows a blinking message for missing time points or the avatar limit; this
                    // mode stays on the stack.
                    FailedExit(tResponse);
                }
            }
            else if (state.openMenuRequested)
            {
                // The menu is pushed above this mode, which stays on the stack beneath it.
                Root.Instance.myModeStack.Push(new ExitMenuMode(myIngamePlayer));
            }

            //// Update GUI.
            if (myRenderGUIFlag)
            {
                // Passes the signed frame offset from the freeze frame.
                Root.Instance.myGuiManager.UpdateTimeOffset(Common.Root.Instance.myCurrentFrame - myFreezeFrame);
                Root.Instance.myGuiManager.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f); //// Does not need game speed.
            }

            myHasUpdatedFlag = true;

            if (myRenderGUIFlag)
            {
                // Splits myCurrentTime into whole minutes and seconds, e.g. 125.4 s becomes 02:05.
                Int32 tMinutes = (Int32)(Common.Root.Instance.myCurrentTime / 60);
                Int32 tSeconds = (Int32)(Common.Root.Instance.myCurrentTime % 60);
                String tString = String.Format("{0:00}:{1:00}", tMinutes, tSeconds);

                // Draws the back plate, the time text and the front plate in that order, so the
                // front image layers over the text.
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(10, 10),
                    new Vector2(myTimerBlock.Bounds.Width, myTimerBlock.Bounds.Height), myTimerBlock, Color.White);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(78, 82), tString, myTimeFont, myTextColor);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(10, 10), new Vector2(myTimerFront.Bounds.Width, myTimerFront.Bounds.Height),
                    myTimerFront, Color.White, 0.0f);
            }
            Root.Instance.myMap.RenderDebug();          

            if (resetGame)
            {
                // After a reset the current frame becomes the new freeze frame. The command
                // handler then resets, and the camera is turned to the avatar's facing before
                // animation and effects are refreshed.
                myFreezeFrame = Common.Root.Instance.myCurrentFrame;
                int tTotalSteps;
                Root.Instance.myCommandHandler.Reset(out tTotalSteps);
                myIngamePlayer.myPlayerCamera.SetDirection(myIngamePlayer.myPlayerAvatar.myAvatar.myAvatarInstance.GetOrientation().Forward);
                Root.Instance.myGameObjects.UpdateAnimated();
                Root.Instance.myGameObjects.OutputForRender();
                Root.Instance.myTimers.Update();
                Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
            }
        }
    }
}
