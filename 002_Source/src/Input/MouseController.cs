/*
 * Turns the mouse into an InputState each frame. The cursor's offset from the back buffer centre
 * is weighted over the last five samples, averaged with the previous result, and scaled into a
 * camera rotation. Button edges and scroll wheel changes become one-shot requests. The previous
 * MouseState is kept between calls, so edge detection relies on GetState being called once per
 * frame. The offset only reads as motion if the cursor is moved back between reads, which
 * resetMouse does by setting it to the viewport centre.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;


namespace EuphoriaGame.Input
{
    class MouseController : InputController
    {
        private const int MOUSE_SMOOTHING_CACHE_SIZE = 5;
        /// <summary>
        /// The factor each older sample's weight is multiplied by in the filter.
        /// </summary>
        private const float mouseSmoothingSensitivity = 0.5f;
        
        private MouseState myLastState;
        private const float MaxMouseSensetivity = 18;
        /// <summary>
        /// The sensitivity of the mouse. Default is 6
        /// </summary>
        private float MouseSensetivity = 6;

        /// <summary>
        /// Scales the maximum: 0.5 gives 9 and 1 gives 18.
        /// </summary>
        public void SetMouseSens(float aMulitplier)
        {
            MouseSensetivity = MaxMouseSensetivity * aMulitplier;
        }

        private Vector2[] mouseMovement;
        private Vector2[] mouseSmoothingCache;
        private int mouseIndex;

        public MouseController()
        {
            // Seeds the previous state so the first GetState sees no false button edge or wheel
            // change.
            myLastState = Mouse.GetState();

            mouseMovement = new Vector2[2];
            mouseMovement[0].X = 0;
            mouseMovement[0].Y = 0;
            mouseMovement[1].X = 0;
            mouseMovement[1].Y = 0;
            mouseSmoothingCache = new Vector2[MOUSE_SMOOTHING_CACHE_SIZE];

        }

        public void resetMouse()
        {
            Vector2 center = new Vector2(Nemesis3D.Core.Instance.myDefaultViewPort.Width / 2, Nemesis3D.Core.Instance.myDefaultViewPort.Height / 2);
            Mouse.SetPosition((int)center.X, (int)center.Y);
        }

        private Vector2 PerformMouseFiltering(float x, float y)
        {
            // Shifts the history one slot older, dropping the oldest sample, before the new sample
            // goes into slot 0.
            for (int i = mouseSmoothingCache.Length - 1; i > 0; i--)
            {
                mouseSmoothingCache[i].X = mouseSmoothingCache[i - 1].X;
                mouseSmoothingCache[i].Y = mouseSmoothingCache[i - 1].Y;
            }

            mouseSmoothingCache[0].X = x;
            mouseSmoothingCache[0].Y = y;

            float averageX = 0.0f;
            float averageY = 0.0f;
            float averageTotal = 0.0f;
            float currentWeight = 1.0f;

            // Weights halve with age: 1, 0.5, 0.25, 0.125 and 0.0625, totalling 1.9375. A single
            // 10-pixel move with an otherwise zero history gives 10 / 1.9375, about 5.16.
            for (int i = 0; i < mouseSmoothingCache.Length; i++)
            {
                averageX += mouseSmoothingCache[i].X * currentWeight;
                averageY += mouseSmoothingCache[i].Y * currentWeight;
                averageTotal += 1.0f * currentWeight;
                currentWeight *= mouseSmoothingSensitivity;
            }

            return new Vector2(averageX / averageTotal, averageY / averageTotal);
        }

        private Vector2 PerformMouseSmoothing(float x, float y)
        {
            // Writes the new sample into the current slot and averages it with the other slot,
            // which holds the previous call's sample: 4 followed by 8 gives 6.
            mouseMovement[mouseIndex].X = x;
            mouseMovement[mouseIndex].Y = y;

            Vector2 average = Vector2.Zero;
            average.X = (mouseMovement[0].X + mouseMovement[1].X) * 0.5f;
            average.Y = (mouseMovement[0].Y + mouseMovement[1].Y) * 0.5f;

            // Flips between slots 0 and 1, so the next sample goes into the other slot.
            mouseIndex ^= 1;

            mouseMovement[mouseIndex].X = 0;
            mouseMovement[mouseIndex].Y = 0;

            return average;
        }


        #region InputController Members

        public InputState GetState(float aElapsedTime)
        {
            MouseState state = Mouse.GetState();

            InputState inputState = new InputState();

            // The offset from the back buffer centre, in pixels.
            Vector2 mouseMovement = new Vector2(state.X - Nemesis3D.Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2.0f, state.Y - Nemesis3D.Core.Instance.myDevice.PresentationParameters.BackBufferHeight / 2.0f);
            mouseMovement = PerformMouseFiltering(mouseMovement.X, mouseMovement.Y);
            mouseMovement = PerformMouseSmoothing(mouseMovement.X, mouseMovement.Y);

            // Normalised by half the back buffer size, then scaled: on a 1280-wide buffer, a
            // 64-pixel offset with sensitivity 6 gives 64 / 640 * 6 = 0.6.
            inputState.cameraRotation.X = mouseMovement.X / (Nemesis3D.Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2.0f) * MouseSensetivity;
            inputState.cameraRotation.Y = mouseMovement.Y / (Nemesis3D.Core.Instance.myDevice.PresentationParameters.BackBufferHeight / 2.0f) * MouseSensetivity;


            // Fires on the frame the left button goes down, while nextMessageCommand fires when it
            // comes up. spawnTimelineRequested fires on right-button release.
            inputState.toggleTimeWarpRequested = myLastState.LeftButton == ButtonState.Released && state.LeftButton == ButtonState.Pressed;
            inputState.spawnTimelineRequested = state.RightButton == ButtonState.Released && myLastState.RightButton == ButtonState.Pressed;
            // The sign of the wheel change picks scale down or up; no change sets neither.
            inputState.scaleDownMinimapRequested = state.ScrollWheelValue - myLastState.ScrollWheelValue < 0;
            inputState.scaleUpMinimapRequested = state.ScrollWheelValue - myLastState.ScrollWheelValue > 0;

            inputState.nextMessageCommand = state.LeftButton == ButtonState.Released && myLastState.LeftButton == ButtonState.Pressed;
            inputState.selectItemInMenu = inputState.nextMessageCommand;
            // Level states rather than edges: true on every frame the button is held, or released.
            inputState.Activate = state.LeftButton == ButtonState.Pressed;
            inputState.DeActivate = state.LeftButton == ButtonState.Released;

            // Requests this controller never produces are set explicitly to false.
            inputState.jumpRequested = false;
            inputState.activateRequested = false;
            inputState.accelerationRequested = false;
            inputState.debugMapToggleRequested = false;
            inputState.debugPortalToggleRequested = false;
            inputState.debugProfilerToggleRequested = false;
            inputState.debugGUIToggleRequested = false;
            inputState.elapsedTimeTimeWarp = 0.0f;

            inputState.openMenuRequested = false;

            inputState.saveRecordingRequested = false;

            // Saved last, so the next call compares against this frame.
            myLastState = state;

            return inputState;
        }

        #endregion
    }
}
