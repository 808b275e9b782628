/*
 * Shadow techniques: standard, reflective, LINEAR_ESM and LOG_ESM.
 */
namespace Nemesis3D
{
    public enum ShadowType
    {
        STANDARD,
        REFLECTIVE,
        LINEAR_ESM,
        LOG_ESM,
    }
}
