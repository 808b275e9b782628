/*
 * Merges input from every attached controller into one InputState per frame and shapes it for
 * gameplay. Update first clears the shared state. It then asks each controller for its state with
 * the elapsed time, sums the analog vectors, ORs every flag and, when asked to, recentres mouse
 * controllers. After merging it applies the inverted-Y option, a dead zone and a speed scale to
 * camera rotation, a signed square curve to movement, and a clamp and gain to the time-warp value.
 * GetState hands out the result, so Update must run each frame before callers read it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;

namespace EuphoriaGame.Input {
    /// <summary>
    /// One frame of requested actions; the same struct carries each controller's report and the
    /// merged result.
    /// </summary>
    public struct InputState {
        public Vector2 cameraRotation;
        public Vector2 playerMovement;
        public bool jumpRequested;
        public bool activateRequested;
        public bool accelerationRequested;
        public bool toggleTimeWarpRequested;
        public bool spawnTimelineRequested;
        public float elapsedTimeTimeWarp;
        public bool openMenuRequested;
        public bool saveRecordingRequested;
        public bool scaleDownMinimapRequested;
        public bool scaleUpMinimapRequested;
        public bool nextMessageCommand;
        public bool selectItemInMenu;
        public bool goBackInMenu;
        public bool requestReplay;
        public bool requestReset;

        public bool Activate;
        public bool DeActivate;

        public bool debugMapToggleRequested;
        public bool debugPortalToggleRequested;
        public bool debugProfilerToggleRequested;
        public bool debugGUIToggleRequested;

        /// <summary>
        /// Returns every field to zero or false so the merge in InputManager.Update starts empty
        /// each frame; a new field left out here would carry over between frames.
        /// </summary>
        public void Reset() {
            cameraRotation = Vector2.Zero;
            playerMovement = Vector2.Zero;
            jumpRequested = false;
            activateRequested = false;
            accelerationRequested = false;
            toggleTimeWarpRequested = false;
            spawnTimelineRequested = false;
            elapsedTimeTimeWarp = 0.0f;
            openMenuRequested = false;
            saveRecordingRequested = false;
            scaleDownMinimapRequested = false;
            scaleUpMinimapRequested = false;
            nextMessageCommand = false;
            selectItemInMenu = false;
            goBackInMenu = false;
            requestReplay = false;
            Activate = false;
            DeActivate = false;
            debugMapToggleRequested = false;
            debugPortalToggleRequested = false;
            debugProfilerToggleRequested = false;
            debugGUIToggleRequested = false;
            requestReset = false;


        }
    }

    public class InputManager {
        private const float MovementThreshhold = 0.15f;
        private const float RotationThreshhold = 0.02f;
        /// <summary>
        /// Multiplier applied to camera rotation after the dead zone, e.g. a merged 0.1 becomes
        /// about 0.754.
        /// </summary>
        private const float RotationSpeed = 7.5360007f;
        /// <summary>
        /// Shared merged state, rebuilt by each Update and copied out by GetState.
        /// </summary>
        private InputState myInputState = new InputState();
        private List<InputController> myInputControllers = new List<InputController>();

        public InputManager() {
        }

        public void AttachController(InputController controller) {
            myInputControllers.Add(controller);
        }

        /// <summary>
        /// Only controllers that are MouseController instances receive the value; others are
        /// skipped.
        /// </summary>
        public void SetMouseSens(float aSensitivity) {
            foreach (InputController control in myInputControllers) {
                var controller = control as MouseController;

                if (controller != null) {
                    controller.SetMouseSens(aSensitivity);
                }
            }
        }
        /// <summary>
        /// aResetMouseFlag true hides the cursor and recentres mouse controllers after reading
        /// them; false shows the cursor and leaves the mouse alone.
        /// </summary>
        public void Update(float aElapsedTime, bool aResetMouseFlag = true) {
            Root.Instance.ShowCursor = !aResetMouseFlag;
            // Cleared first because the loop below adds to and ORs into the existing values.
            myInputState.Reset();
            foreach (InputController controller in myInputControllers) {
                InputState newState = controller.GetState(aElapsedTime);
                // Analog vectors are summed, so two controllers pushing the same way add up before
                // shaping.
                myInputState.cameraRotation += newState.cameraRotation;
                myInputState.playerMovement += newState.playerMovement;
                // A flag ends up set if any controller set it.
                myInputState.Activate |= newState.Activate;
                myInputState.DeActivate |= newState.DeActivate;
                myInputState.jumpRequested |= newState.jumpRequested;
                myInputState.activateRequested |= newState.activateRequested;
                myInputState.accelerationRequested |= newState.accelerationRequested;
                myInputState.toggleTimeWarpRequested |= newState.toggleTimeWarpRequested;
                myInputState.spawnTimelineRequested |= newState.spawnTimelineRequested;
                // Clamped after each addition, so the sum stays in [-1, 1] whatever the number of
                // controllers, e.g. 0.8 + 0.6 gives 1.
                myInputState.elapsedTimeTimeWarp = MathHelper.Clamp(myInputState.elapsedTimeTimeWarp + newState.elapsedTimeTimeWarp, -1.0f, 1.0f);
                myInputState.openMenuRequested |= newState.openMenuRequested;
                myInputState.saveRecordingRequested |= newState.saveRecordingRequested;
                myInputState.scaleDownMinimapRequested |= newState.scaleDownMinimapRequested;
                myInputState.scaleUpMinimapRequested |= newState.scaleUpMinimapRequested;
                myInputState.nextMessageCommand |= newState.nextMessageCommand;
                myInputState.selectItemInMenu |= newState.selectItemInMenu;
                myInputState.goBackInMenu |= newState.goBackInMenu;
                myInputState.requestReplay |= newState.requestReplay;
                myInputState.debugMapToggleRequested |= newState.debugMapToggleRequested;
                myInputState.debugPortalToggleRequested |= newState.debugPortalToggleRequested;
                myInputState.debugProfilerToggleRequested |= newState.debugProfilerToggleRequested;
                myInputState.debugGUIToggleRequested |= newState.debugGUIToggleRequested;
                myInputState.requestReset |= newState.requestReset;

                // Recentring comes after GetState, so this frame's mouse movement is read before
                // it is discarded.
                if (aResetMouseFlag && controller is MouseController) {
                    ((MouseController)controller).resetMouse();
                }
            }


            // Inversion comes before the dead zone and scaling; the dead zone is symmetric, so
            // this order does not change the result.
            if (Root.Instance.GlobalOptionsData.myInverseYFlag) {
                myInputState.cameraRotation.Y = -myInputState.cameraRotation.Y;
            }

            // Values strictly between -0.02 and 0.02 count as no rotation.
            if (myInputState.cameraRotation.X < RotationThreshhold && myInputState.cameraRotation.X > -0.02f) {
                myInputState.cameraRotation.X = 0;
            }
            myInputState.cameraRotation.X *= RotationSpeed;


            if (myInputState.cameraRotation.Y < RotationThreshhold && myInputState.cameraRotation.Y > -0.02f) {
                myInputState.cameraRotation.Y = 0;
            }
            myInputState.cameraRotation.Y *= RotationSpeed;


            // Dead zone for sideways movement: values strictly between -0.15 and 0.15 become 0.
            if (myInputState.playerMovement.X < MovementThreshhold && myInputState.playerMovement.X > -0.15f) {
                myInputState.playerMovement.X = 0;
            }

            // Signed square keeps the direction but softens small inputs, e.g. 0.5 becomes 0.25
            // and -0.5 becomes -0.25; 0 takes the else branch and stays 0.
            if (myInputState.playerMovement.X > 0) {
                myInputState.playerMovement.X *= myInputState.playerMovement.X;
            }
            else {
                myInputState.playerMovement.X = -(myInputState.playerMovement.X * myInputState.playerMovement.X);
            }

            // Same signed square for the Y axis, e.g. -0.8 becomes -0.64.
            if (myInputState.playerMovement.Y > 0) {
                myInputState.playerMovement.Y *= myInputState.playerMovement.Y;
            }
            else {
                myInputState.playerMovement.Y = -(myInputState.playerMovement.Y * myInputState.playerMovement.Y);
            }

            // Stretches the clamped time-warp range to [-3, 3].
            myInputState.elapsedTimeTimeWarp *= 3;

        }

        /// <summary>
        /// InputState is a struct, so callers get a copy and changes to it do not reach the
        /// manager.
        /// </summary>
        public InputState GetState() {
            return myInputState;
        }
    }
}
