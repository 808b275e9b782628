/*
 * Names seven constant slots, cAr through cC, in declaration order.
 */
namespace Nemesis3D.Spherical_Harmonics
{
    enum SHConst
    {
        cAr,
        cAg,
        cAb,
        cBr,
        CBg,
        CBb,
        cC
    }
}
