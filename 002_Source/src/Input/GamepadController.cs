/*
 * Converts one gamepad's state into an InputState on each call, detecting presses and releases by
 * comparing with the state stored from the previous call. The sticks give movement and camera
 * rotation, with small movement deflections boosted by a log curve. Several buttons feed more than
 * one command, so the same edge can act both in play and in menus.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace EuphoriaGame.Input
{
    class GamepadController : InputController
    {
        PlayerIndex myIndex;
        GamePadState myLastState;

        public GamepadController(PlayerIndex anIndex)
        {
            myIndex = anIndex;
            // Seeding the last state here means a button already held at construction does not
            // register as a press on the first call.
            myLastState = GamePad.GetState(myIndex);
        }

        public InputState GetState(float aElapsedTime)
        {
            GamePadState gameState = GamePad.GetState(myIndex);

            InputState ret = new InputState();
            ret.playerMovement = gameState.ThumbSticks.Left;
            ret.cameraRotation = gameState.ThumbSticks.Right / 2.0f;
            // The factor 1 - ln|x| boosts partial deflections while leaving full deflection at 1:
            // 0.5 becomes about 0.85 and 0.1 about 0.33. Values at or below 0.01 are skipped,
            // which also avoids ln(0).
            if (Math.Abs(ret.playerMovement.X) > 0.01f)
            {
                ret.playerMovement.X *= (1.0f - (float)Math.Log(Math.Abs(ret.playerMovement.X)));
            }
            if (Math.Abs(ret.playerMovement.Y) > 0.01f)
            {
                ret.playerMovement.Y *= (1.0f - (float)Math.Log(Math.Abs(ret.playerMovement.Y)));
            }
            // Jump fires on the frame A goes down; activate, time warp, timeline spawn and the
            // menu commands fire on the frame their button is released.
            ret.jumpRequested = gameState.IsButtonDown(Buttons.A) &&
                myLastState.IsButtonUp(Buttons.A);
            ret.activateRequested = gameState.IsButtonUp(Buttons.X) &&
                myLastState.IsButtonDown(Buttons.X);
            ret.accelerationRequested = gameState.IsButtonDown(Buttons.RightTrigger);
            ret.toggleTimeWarpRequested = myLastState.IsButtonDown(Buttons.Y) && gameState.IsButtonUp(Buttons.Y);
            ret.spawnTimelineRequested = myLastState.IsButtonDown(Buttons.B) && gameState.IsButtonUp(Buttons.B);

            ret.elapsedTimeTimeWarp = gameState.ThumbSticks.Left.X;

            ret.openMenuRequested = gameState.IsButtonUp(Buttons.Back) && myLastState.IsButtonDown(Buttons.Back);

            // D-pad up and down count for as long as they are held, giving continuous zoom; their
            // releases also drive the debug map and profiler toggles.
            ret.scaleDownMinimapRequested = gameState.DPad.Up == ButtonState.Pressed;
            ret.scaleUpMinimapRequested = gameState.DPad.Down == ButtonState.Pressed;

            ret.nextMessageCommand = gameState.IsButtonUp(Buttons.A) && myLastState.IsButtonDown(Buttons.A);
            ret.selectItemInMenu = ret.nextMessageCommand;
            ret.goBackInMenu = (myLastState.IsButtonDown(Buttons.B) && gameState.IsButtonUp(Buttons.B))
                || (gameState.IsButtonUp(Buttons.Back) && myLastState.IsButtonDown(Buttons.Back));

            ret.requestReplay = myLastState.IsButtonDown(Buttons.Y) && gameState.IsButtonUp(Buttons.Y);

            //MAPDEBUGG:
            ret.debugMapToggleRequested = (gameState.DPad.Up == ButtonState.Released) && (myLastState.DPad.Up == ButtonState.Pressed);
            ret.debugPortalToggleRequested = (gameState.DPad.Left == ButtonState.Released) && (myLastState.DPad.Left == ButtonState.Pressed);
            ret.debugProfilerToggleRequested = (gameState.DPad.Down == ButtonState.Released) && (myLastState.DPad.Down == ButtonState.Pressed);
            ret.saveRecordingRequested = gameState.IsButtonUp(Buttons.LeftTrigger) && myLastState.IsButtonDown(Buttons.LeftTrigger);
            ret.debugGUIToggleRequested = false;
            
            ret.Activate = false;
            ret.DeActivate = false;

            // Must come after every comparison above; storing it earlier would make each edge
            // check compare the state with itself.
            myLastState = gameState;

            return ret;
        }
    }
}
