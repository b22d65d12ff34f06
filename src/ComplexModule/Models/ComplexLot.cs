/*
 * Lot type that groups the commits of a complex; it adds nothing to Lot.
 */
using AbInfrastructure.Register;

namespace LanriZa.ComplexModule.Models
{
    public class ComplexLot : Lot
    {
    }
}
