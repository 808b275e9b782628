/*
 * Plays a cinematic on its own camera while advancing the game in fixed 0.02 s steps, or replays a
 * recording instead when one is set. The constructor swaps in a new camera and pauses audio. Exit
 * and ModeFinished restore the previous camera, pop the mode and resume audio. Render and Update
 * alternate: Render clears a flag that Update sets, so at most one Update runs per rendered frame.
 */
using System;
using Cinematics;
using EuphoriaGame.Player;
using Common.Animation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using EuphoriaGame.Segments;

namespace EuphoriaGame.Modes
{
    public class CutSceneMode : Mode
    {
        private const float TimePerFrame = 0.02f;

        InGamePlayer myIngamePlayer;
        Cinematic myClip;

        bool myHasUpdatedFlag = false;

        GamePadState myLastGamePadState;

        float myLeftOverElapsedTime;

        /// <summary>
        /// Index of the camera that was active before the cutscene; it is restored on exit.
        /// </summary>
        int myOriginalCamera;

        public RecordingManager myRecording;
        public string myLevelName;

        /// <summary>
        /// Unlike Exit, this clears the command handler whether or not a recording is set.
        /// </summary>
        public void ModeFinished()
        {
            myClip.Reset();
            Core.Instance.myLogicRenderer.myScene.SetActiveCamera(myOriginalCamera);

            Root.Instance.myModeStack.Pop();
            Root.Instance.myAudioManager.Resume();
            Root.Instance.myCommandHandler.Clear();
        }

        public CutSceneMode(InGamePlayer aPlayer, CinematicClipData aClip, string aLevelName)
        {
            myLevelName = aLevelName;
            myIngamePlayer = aPlayer;

            CameraInstance cameraInstance = new CameraInstance(new Camera(), Core.Instance.myDefaultViewPort);

            myOriginalCamera = Core.Instance.myLogicRenderer.myScene.myActiveCamera;

            int cameraIndex = Core.Instance.myLogicRenderer.myScene.AddCameraInstance(cameraInstance);
            Core.Instance.myLogicRenderer.myScene.SetActiveCamera(cameraIndex);

            myClip = new Cinematic(aClip, cameraInstance);

            myClip.Play();

            Root.Instance.myAudioManager.Pause();
        }

        public void Render(GameTime gameTime)
        {
            float timeElapsed = ((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);

            // A frame longer than half a second counts as zero, so a stall does not push a large
            // step into the renderer.
            if (timeElapsed > 0.5) timeElapsed = 0;

            Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, timeElapsed, RenderingType.NORMAL, CullingType.PORTALS);

            myHasUpdatedFlag = false;
        }

        void HandleInput(ref float aElapsedTime)
        {
        }

        public void Exit()
        {
            myClip.Reset();
            Core.Instance.myLogicRenderer.myScene.SetActiveCamera(myOriginalCamera);
            Root.Instance.myModeStack.Pop();
            Root.Instance.myAudioManager.Resume();
            if (myRecording != null)
            {
                Root.Instance.myCommandHandler.Clear();
            }
        }

        public void Update(GameTime gameTime)
        {
            // Skips any second Update before the next Render.
            if (myHasUpdatedFlag) return;

            GamePadState state = GamePad.GetState(myIngamePlayer.myPlayerIndex);

            float timeElapsed = (float)(gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
            timeElapsed = timeElapsed > 0.5 ? 0 : timeElapsed;
            // Current time is derived from the frame counter once per call, before the steps below
            // advance that counter.
            Common.Root.Instance.myCurrentTime = Common.Root.Instance.myCurrentFrame * Common.Root.Instance.myFrameTime;

            HandleInput(ref timeElapsed);

            // Fixed-step accumulator. With 0.05 s elapsed and nothing left over, two 0.02 s steps
            // run and 0.01 s carries to the next call. The test is strictly greater than, so
            // exactly 0.02 s waits for more time.
            myLeftOverElapsedTime += timeElapsed;
            while (Math.Abs(myLeftOverElapsedTime) > TimePerFrame)
            {
                float updateStepTime = TimePerFrame;
                if (myLeftOverElapsedTime < 0)
                    updateStepTime = -TimePerFrame;

                myLeftOverElapsedTime -= updateStepTime;

                myClip.Update(TimePerFrame);

                if (myRecording != null)
                {
                    myRecording.Update();
                }
                else
                {
                    // Without a recording, the game world is simulated live in this fixed stage
                    // order, and the frame counter advances once per step.
                    Root.Instance.myPlatformHandler.Update(Common.Root.Instance.myFrameTime, true);
                    Root.Instance.myBulletManager.GatherInputs();
                    Root.Instance.myGameObjects.Update(Common.Root.Instance.myFrameTime);
                    
                    Root.Instance.myGameObjects.ResolveDynamicInputs(1);
                    Root.Instance.myTimedGameEffects.Update(1);
                    Root.Instance.myBulletManager.ResolveInput();
                    Root.Instance.myGameObjects.ResolveDynamic(Common.Root.Instance.myFrameTime);
                    Root.Instance.myBulletManager.Resolve(1);
                    Common.Root.Instance.myCurrentFrame++;
                }

                // When the clip ends mid-loop, the mode exits at once and skips the remaining
                // steps and the per-frame updates below.
                if (!myClip.myIsPlaying)
                {
                    this.Exit();
                    return;
                }
            }

            Nemesis3D.Core.Instance.myLogicRenderer.Update(timeElapsed);

            Root.Instance.myGameObjects.UpdateAnimated();
            Root.Instance.myGameObjects.OutputForRender();

            Root.Instance.myTimers.Update();
            // Timed effects get the raw elapsed time, not the clamped value used above.
            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);

            // ESC HANDLING
            if (myLastGamePadState.IsButtonDown(Buttons.A) && state.IsButtonUp(Buttons.A))
            {
                // Fires when A was down on the previous Update and is up now, so holding A does
                // nothing until it is released.
                this.Exit();
            }

            myLastGamePadState = state;

            myHasUpdatedFlag = true;
        }

    }

}
