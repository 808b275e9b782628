/*
 * Button choices for the left and right slots, each allowing NONE.
 */
namespace EuphoriaGame.Gui{
    internal enum LeftButtonType {REPLAY, APPLY, NONE}
    internal enum RightButtonType {CLOSE, NEXT, NONE}
}
