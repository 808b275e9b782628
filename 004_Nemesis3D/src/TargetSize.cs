/*
 * Target size steps; LAST_SIZE equals 3, the number of entries before it.
 */
namespace Nemesis3D
{
    enum TargetSize
    {
        QUATER,
        EIGHT,
        SIXTENTH,
        LAST_SIZE
    }
}
