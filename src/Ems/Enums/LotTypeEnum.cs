/*
 * Ems lot kinds with explicit values that do not match AuthorizedRepresentative.LotType.
 */
namespace LanriZa.Ems.Enums
{
    public enum LotTypeEnum
    {
        Organization = 1,
        FinancingOrganization = 2,
        Complex = 3,
        FinancedOrganization = 4,
        FinancedPerson = 5,
        Scientist = 6
    }
}
