/*
 * Lot type for financed persons; it adds nothing to Lot.
 */
using AbInfrastructure.Register;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonLot : Lot
    {
    }
}
