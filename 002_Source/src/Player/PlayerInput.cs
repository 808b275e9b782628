/*
 * Turns the current input state into player actions each frame: jumping, activation, camera
 * rotation, movement relative to the camera heading, speed boost and debug toggles. Stick movement
 * is rotated by the camera's Y rotation and scaled by a base speed of 7, then by 5.2 more when
 * boost and jump succeed together, and the result is passed to the avatar. A footstep cue in
 * mySound is started while walking without boost, and it is stopped and disposed when the stick
 * goes idle. StopSound lets callers cut the cue immediately.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using EuphoriaGame.Input;
using EuphoriaGame;
using Microsoft.Xna.Framework.Audio;

namespace EuphoriaGame.Player
{
    public class PlayerInput
    {
        //The players and such
        InGamePlayer myPlayer;

        PlayerIndex myPlayerIndex;

        PlayerAvatar myAvatar;
        PlayerCamera myPlayerCamera;
        /// <summary>
        /// Footstep cue; it is null when no cue has been started or after an idle stick has
        /// released it.
        /// </summary>
        Cue mySound;

        public void StopSound()
        {
            if (mySound != null && mySound.IsPlaying)
            {
                mySound.Stop(AudioStopOptions.Immediate);
            }
        }

        public PlayerInput(
            PlayerIndex aPlayerIndex, PlayerAvatar aPlayerAvatar, PlayerCamera aPlayerCamera, InGamePlayer aPlayer)
        {
            myPlayer = aPlayer;
            myPlayerIndex = aPlayerIndex;
            myAvatar = aPlayerAvatar;
            myPlayerCamera = aPlayerCamera;
        }

        /// <summary>
        /// Replaces the avatar after construction; later Update calls jump and move the new one.
        /// </summary>
        public void SetAvatar(PlayerAvatar aPlayerAvatar)
        {
            myAvatar = aPlayerAvatar;
        }

        public void Update(float aElapsedTime)
        {
            InputState input = Root.Instance.myInputManager.GetState();

            // jump if requested
            if (input.jumpRequested)
            {
                myAvatar.Jump();
                // A boosted jump scales the vertical velocity set by Jump by 1.3, but only when
                // boost is both allowed and held.
                if (input.accelerationRequested && Root.Instance.AllowedInput.SpeedBoost)
                {
                    myAvatar.myYVelocity *= 1.3f;
                }

            }

            // Activation tries a journal pickup, notifies the command handler with the avatar's
            // name, then marks the avatar's action.
            if (input.activateRequested)
            {
                Root.Instance.myJournalManager.AttemptPickup();
                Root.Instance.myCommandHandler.ControllerActionUpdate(myAvatar.myName);
                myAvatar.SetAction(true);
            }


            // rotate the camera
            myPlayerCamera.Rotate(-input.cameraRotation.X * aElapsedTime, -input.cameraRotation.Y * aElapsedTime);

            // Stick Y is negated into Z, so pushing forward gives negative Z before the camera yaw
            // is applied. For example, full forward (0,1) becomes (0,0,-1), and after the scaling
            // by 7 its length is 7.
            Vector3 movement = new Vector3(input.playerMovement.X, 0.0f, -input.playerMovement.Y);
            movement = Vector3.TransformNormal(movement, Matrix.CreateRotationY(myPlayerCamera.myRotation));



            movement *= 7;


            // While boost is held and allowed, the footstep branch is skipped, so a playing cue is
            // neither restarted nor stopped here. The 5.2 multiplier applies only if
            // UseAcceleration returns true and jump is also requested, giving 7 * 5.2 = 36.4 per
            // unit of stick.
            if (input.accelerationRequested && Root.Instance.AllowedInput.SpeedBoost)
            {
                if (myPlayer.UseAcceleration(aElapsedTime))
                {
                    if (input.jumpRequested)
                    {
                        myAvatar.TimeWarped();
                        movement *= 5.2f;
                    }

                }
            }
            else
            {
                // Stick deflections of 0.1 or less count as idle.
                if (input.playerMovement.Length() > 0.1)
                {
                    // A cue that has stopped is disposed and a new one requested, so footsteps
                    // continue while walking by restarting the cue.
                    if (mySound == null || mySound.IsStopped)
                    {
                        if (mySound != null)
                        {
                            mySound.Dispose();
                        }
                        mySound = Root.Instance.myAudioManager.PlayAndGetSound("FootSteps");
                    }
                }
                else if (mySound != null)
                {
                    if (mySound.IsPlaying)
                    {
                        mySound.Stop(AudioStopOptions.AsAuthored);
                    }
                    // The cue is disposed and nulled so the next walk starts a fresh one.
                    mySound.Dispose();
                    mySound = null;
                }
            }

            // tell the player controller to move in this direction
            myAvatar.Move(movement, aElapsedTime);

            // debug rendering
            if (input.debugMapToggleRequested)
            {
                // Each press flips both the map and the platform debug flags; they stay in step
                // only if they start equal.
                Root.Instance.myMap.myRenderDebug = !Root.Instance.myMap.myRenderDebug;
                Root.Instance.myPlatformHandler.myIsRenderingDebug = !Root.Instance.myPlatformHandler.myIsRenderingDebug;
            }

            if (input.debugPortalToggleRequested)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myScene.myPortalManager.myRenderDebug = !Nemesis3D.Core.Instance.myLogicRenderer.myScene.myPortalManager.myRenderDebug;
            }
        }
    }
}
