/*
 * Turns raw keyboard snapshots into one InputState per GetState call by comparing the current
 * keyboard state with the one saved from the previous call. Jump and activate fire on the frame a
 * key goes down, while save, message, menu and debug actions fire on the frame a key is released.
 * The saved previous InputState lets the time-warp value build up while A or D stays held. Each
 * call overwrites both saved states, so every call is measured against the one before it.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
#endregion

namespace EuphoriaGame.Input
{
    class KeyboardController : InputController
    {
        KeyboardState myLastState;
        InputState myLastInputState;

        public KeyboardController()
        {
            // Seeding with the current state means keys already held at construction do not count
            // as fresh presses on the first GetState call.
            myLastState = Keyboard.GetState();
        }

        public InputState GetState(float aElapsedTime)
        {
            KeyboardState currentState = Keyboard.GetState();
            InputState inputState = new InputState();

            // W/S add to Y and D/A to X, so opposite keys cancel (W+S gives Y = 0) and diagonals
            // are not normalized (W+D gives (1, 1)).
            inputState.playerMovement = Vector2.Zero;
            
            if (currentState.IsKeyDown(Keys.W))
                inputState.playerMovement.Y += 1.0f;

            if (currentState.IsKeyDown(Keys.S))
                inputState.playerMovement.Y -= 1.0f;

            if (currentState.IsKeyDown(Keys.D))
                inputState.playerMovement.X += 1.0f;

            if (currentState.IsKeyDown(Keys.A))
                inputState.playerMovement.X -= 1.0f;

            // Press edges: true only on the frame the key changes from up to down.
            inputState.jumpRequested = myLastState.IsKeyUp(Keys.Space) && currentState.IsKeyDown(Keys.Space);
            inputState.activateRequested = myLastState.IsKeyUp(Keys.E) && currentState.IsKeyDown(Keys.E);
            inputState.accelerationRequested = (currentState.IsKeyDown(Keys.LeftShift));

            // A wins over D. The first held frame jumps to ±0.1, and later held frames move the
            // previous value by the frame time, clamped to ±10; e.g. -0.1 after a 0.016 s frame
            // becomes -0.116.
            if (currentState.IsKeyDown(Keys.A))
            {
                if (myLastState.IsKeyDown(Keys.A))
                {
                    inputState.elapsedTimeTimeWarp = myLastInputState.elapsedTimeTimeWarp - 1.0f * aElapsedTime;
                    inputState.elapsedTimeTimeWarp = Math.Max(inputState.elapsedTimeTimeWarp, - 10.0f);
                }
                else
                {
                    inputState.elapsedTimeTimeWarp = -0.1f;
                }
            }
            else if(currentState.IsKeyDown(Keys.D))
            {
                if (myLastState.IsKeyDown(Keys.D))
                {
                    inputState.elapsedTimeTimeWarp = myLastInputState.elapsedTimeTimeWarp + 1.0f * aElapsedTime;
                    inputState.elapsedTimeTimeWarp = Math.Min( inputState.elapsedTimeTimeWarp, 10.0f);
                }
                else
                {
                    inputState.elapsedTimeTimeWarp = 0.1f;
                }   
            }
            else
            {
                // Releasing both keys snaps the warp straight back to zero, with no easing.
                inputState.elapsedTimeTimeWarp = 0.0f;
            }

            if(currentState.IsKeyDown(Keys.R))
            {
                inputState.requestReset = true;
            }

            // Release edges: true only on the frame the key changes from down to up.
            inputState.saveRecordingRequested = currentState.IsKeyUp(Keys.F5) && myLastState.IsKeyDown(Keys.F5);
            // Releasing E or Space also advances messages, while pressing those same keys already
            // raised activate or jump on an earlier frame.
            inputState.nextMessageCommand = (currentState.IsKeyUp(Keys.Enter) && myLastState.IsKeyDown(Keys.Enter)) || (currentState.IsKeyUp(Keys.E) && myLastState.IsKeyDown(Keys.E)) || (currentState.IsKeyUp(Keys.Space) && myLastState.IsKeyDown(Keys.Space));
            inputState.selectItemInMenu = inputState.nextMessageCommand;
            inputState.goBackInMenu = currentState.IsKeyUp(Keys.Escape) && myLastState.IsKeyDown(Keys.Escape);
            inputState.openMenuRequested = ((currentState.IsKeyUp(Keys.Escape) && myLastState.IsKeyDown(Keys.Escape)));

            if(myLastState.IsKeyDown(Keys.Escape) && currentState.IsKeyUp(Keys.Escape))
            {
                inputState.openMenuRequested = true;
            }
            inputState.debugMapToggleRequested = currentState.IsKeyUp(Keys.F1) && myLastState.IsKeyDown(Keys.F1);
            inputState.debugPortalToggleRequested = currentState.IsKeyUp(Keys.F2) && myLastState.IsKeyDown(Keys.F2);
            inputState.debugProfilerToggleRequested = currentState.IsKeyUp(Keys.F3) && myLastState.IsKeyDown(Keys.F3);
            inputState.debugGUIToggleRequested = currentState.IsKeyUp(Keys.F4) && myLastState.IsKeyDown(Keys.F4);
            
            if(myLastState.IsKeyDown(Keys.F4) && currentState.IsKeyUp(Keys.F4))
            {
                inputState.debugGUIToggleRequested = true;
            }

            //not in use now
            inputState.Activate = false;
            inputState.DeActivate = false;
            inputState.toggleTimeWarpRequested = false;
            inputState.spawnTimelineRequested = false;
            inputState.scaleDownMinimapRequested = false;
            inputState.scaleUpMinimapRequested = false;

            // Both snapshots are saved only after every edge test, because the tests above must
            // still see last frame's state.
            myLastState = currentState;
            myLastInputState = inputState;
            return inputState;
        }
    }
}
