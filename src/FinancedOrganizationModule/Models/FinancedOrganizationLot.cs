/*
 * Lot subtype used by FinancedOrganizationCommit.Lot; it adds no members to Lot.
 */
using AbInfrastructure.Register;

namespace LanriZa.FinancedOrganizationModule.Models
{
    public class FinancedOrganizationLot : Lot
    {
    }
}
