/*
 * Turns the left thumbsticks and D-pads of up to four gamepads, plus the arrow and WASD keys, into
 * one-shot Up, Down, Left and Right flags for menu-style navigation. Update must run once per
 * frame, because each flag is set only on the frame an event happens and is cleared on the next. A
 * stick fires when its direction changes, and then repeats about once a second while held. The
 * D-pad fires on press, and keys fire on release. All pads and the keyboard are merged into the
 * same four flags, so the source of an input is not kept.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace EuphoriaGame.InputStuff
{
    public class DpadHandler
    {
        public bool UpPressed()
        {
            return Up;
        }

        public bool DownPressed()
        {
            return Down;
        }

        public bool LeftPressed()
        {
            return Left;
        }

        public bool RightPressed()
        {
            return Right;
        }

        /// <summary>
        /// Per-pad arrays, indexed 0–3 to match PlayerIndex One–Four; the old entries hold the
        /// previous frame's values for edge detection.
        /// </summary>
        GamePadState[] oldStates = new GamePadState[4];
        GamePadState[] newStates = new GamePadState[4];
        int[] myCurrentDirection = new int[4];
        int[] myOldDirection = new int[4];
        float[] myTimeInDirection = new float[4];

        /// <summary>
        /// Stick axis magnitude that must be exceeded before it counts as a direction.
        /// </summary>
        private const float inputThreshHold = .5f;
        /// <summary>
        /// Seconds a stick direction must be held before it repeats.
        /// </summary>
        private const float timeThreshHold = 1f;
        KeyboardState oldKeyBoard;

        bool Left;
        bool Right;
        bool Up;
        bool Down;

        public DpadHandler()
        {
            oldStates[0] = GamePad.GetState(PlayerIndex.One);
            oldStates[1] = GamePad.GetState(PlayerIndex.Two);
            oldStates[2] = GamePad.GetState(PlayerIndex.Three);
            oldStates[3] = GamePad.GetState(PlayerIndex.Four);

            Left = false;
            Right = false;
            Up = false;
            Down = false;

            oldKeyBoard = Keyboard.GetState();
        }

        public void Update(float aElapsedTime)
        {
            newStates[0] = GamePad.GetState(PlayerIndex.One);
            newStates[1] = GamePad.GetState(PlayerIndex.Two);
            newStates[2] = GamePad.GetState(PlayerIndex.Three);
            newStates[3] = GamePad.GetState(PlayerIndex.Four);
            
            for (int i = 0; i < 4; i++)
            {

                // Encodes the stick direction as a single number: X adds ±1 and Y adds ±10. For
                // example, up-left is 10 − 1 = 9 and down-right is −10 + 1 = −9. This lets one
                // integer comparison detect a direction change.
                myCurrentDirection[i] = 0;

                if (newStates[i].ThumbSticks.Left.X < -inputThreshHold)
                {
                    myCurrentDirection[i] += -1;
                }
                if (newStates[i].ThumbSticks.Left.X > inputThreshHold)
                {
                    myCurrentDirection[i] += 1;
                }
                if (newStates[i].ThumbSticks.Left.Y < -inputThreshHold)
                {
                    myCurrentDirection[i] += -10;
                }
                if (newStates[i].ThumbSticks.Left.Y > inputThreshHold)
                {
                    myCurrentDirection[i] += 10;
                }
            }

            for (int i = 0; i < 4; i++)
            {
                // The hold timer builds up only while the encoded direction stays the same, and
                // any change, including release to 0, sets it back to zero.
                if(myCurrentDirection[i] == myOldDirection[i])
                {
                    myTimeInDirection[i] += aElapsedTime;
                }
                else
                {
                    myTimeInDirection[i] = 0;
                }
            }

            Left = false;
            Right = false;
            Up = false;
            Down = false;

            for (int i = 0; i < 4; i++)
            {
                // Fires on a new direction, or on a held one that has passed the repeat threshold.
                // The timer is then reset, so holding a direction repeats roughly every
                // timeThreshHold seconds. A stick at rest (0) never fires.
                if(myCurrentDirection[i] != myOldDirection[i] || myTimeInDirection[i] > timeThreshHold)
                {
                    if(myCurrentDirection[i] != 0)
                    {
                        myTimeInDirection[i] = 0;
                        if (myCurrentDirection[i] == 1)
                        {
                            Right = true;
                        }
                        // 9 = +10 (up) − 1 (left); the other diagonal codes follow the same sums:
                        // 11 is up-right, −9 is down-right and −11 is down-left.
                        if(myCurrentDirection[i] == 9)
                        {
                            Left = true;
                            Up = true;
                        }
                        if(myCurrentDirection[i] == 10)
                        {
                            Up = true;
                        }
                        if(myCurrentDirection[i] == 11)
                        {
                            Up = true;
                            Right = true;
                        }
                        if(myCurrentDirection[i] == -1)
                        {
                            Left = true;
                        }
                        if(myCurrentDirection[i] == -9)
                        {
                            Right = true;
                            Down = true;
                        }
                        if(myCurrentDirection[i] == -10)
                        {
                            Down = true;
                        }
                        if(myCurrentDirection[i] == -11)
                        {
                            Down = true;
                            Left = true;
                        }
                    }
                }

                // The D-pad fires only on the frame a button goes from released to pressed, and
                // holding it does not repeat.
                if(newStates[i].DPad.Up == ButtonState.Pressed)
                {
                    if(oldStates[i].DPad.Up == ButtonState.Released)
                    {
                        Up = true;
                    }
                }

                if(newStates[i].DPad.Down == ButtonState.Pressed)
                {
                    if(oldStates[i].DPad.Down == ButtonState.Released)
                    {
                        Down = true;
                    }
                }

                if(newStates[i].DPad.Left == ButtonState.Pressed)
                {
                    if(oldStates[i].DPad.Left == ButtonState.Released)
                    {
                        Left = true;
                    }
                }

                if(newStates[i].DPad.Right == ButtonState.Pressed)
                {
                    if(oldStates[i].DPad.Right == ButtonState.Released)
                    {
                        Right = true;
                    }
                }

                // Keys fire when they are released: down in the previous snapshot and up now.
                // Arrow keys and WASD map to the same flags.
                KeyboardState tKeyBoard = Keyboard.GetState();

                if ((oldKeyBoard.IsKeyDown(Keys.Down) && tKeyBoard.IsKeyUp(Keys.Down)) || (oldKeyBoard.IsKeyDown(Keys.S) && tKeyBoard.IsKeyUp(Keys.S)))
                {
                    Down = true;
                }

                if ((oldKeyBoard.IsKeyDown(Keys.Up) && tKeyBoard.IsKeyUp(Keys.Up)) || (oldKeyBoard.IsKeyDown(Keys.W) && tKeyBoard.IsKeyUp(Keys.W)))
                {
                    Up = true;
                }

                if ((oldKeyBoard.IsKeyDown(Keys.Left) && tKeyBoard.IsKeyUp(Keys.Left)) || (oldKeyBoard.IsKeyDown(Keys.A) && tKeyBoard.IsKeyUp(Keys.A)))
                {
                    Left = true;
                }

                if ((oldKeyBoard.IsKeyDown(Keys.Right) && tKeyBoard.IsKeyUp(Keys.Right)) || (oldKeyBoard.IsKeyDown(Keys.D) && tKeyBoard.IsKeyUp(Keys.D)))
                {
                    Right = true;
                }
                // The keyboard snapshot is replaced inside the per-pad loop, so later passes
                // compare against the state just read.
                oldKeyBoard = tKeyBoard;
            }
            
            // The current values are saved as the previous ones only after every pad is processed,
            // which keeps the edge and change tests above consistent for this frame.
            for(int i = 0; i < 4; i++)
            {
                oldStates[i] = newStates[i];
                myOldDirection[i] = myCurrentDirection[i];
            }
        }
    }
}
