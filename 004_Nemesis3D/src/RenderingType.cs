/*
 * Rendering modes: normal, without post-processing, without GUI, menu, or shadows only.
 */
namespace Nemesis3D
{
    public enum RenderingType
    {
        NORMAL,
        NO_POST,
        NO_GUI,
        MENU,
        ONLY_SHADOWS
    }
}
