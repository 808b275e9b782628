/*
 * Lists the light falloff modes: none, linear or quadratic.
 */
namespace Nemesis3D
{
    public enum FallOffType
    {
        NO_FALLOFF,
        LINEAR_FALLOFF,
        QUADRATIC_FALLOFF,
    }
}
