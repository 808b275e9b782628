/*
 * Enumerates four culling modes: portals, quad tree and two shadow-only modes.
 */
namespace Nemesis3D
{
    public enum CullingType
    {
        PORTALS,
        QUAD_TREE,
        ONLYSHADOWCASTERS,
        ONLYSHADOWS,
    }
}
