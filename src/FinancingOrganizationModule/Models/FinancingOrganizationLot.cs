/*
 * Lot subtype that keys financing organization commits and their permission checks.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;

namespace LanriZa.FinancingOrganizationModule.Models
{
    public class FinancingOrganizationLot : Lot
    {
    }
}
