/*
 * Declares a source of InputState, given the elapsed time as a float.
 */
using Microsoft.Xna.Framework.Input;

namespace EuphoriaGame.Input
{
    public interface InputController
    {
        InputState GetState(float aElapsedTime);
    }
}
