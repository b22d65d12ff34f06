/*
 * Lot kinds with explicit values 1 to 12. Complex is 4 here but 3 in LotTypeEnum, so values must
 * never be cast between the two enums.
 */
namespace LanriZa.AuthorizedRepresentative
{
    public enum LotType
    {
        ScientificOrganization = 1,
        FinancingOrganization = 2,
        FinancedOrganization = 3,
        Complex = 4,
        FinancedPerson = 5,
        Scientist = 6,
        Project = 7,
        Result = 8,
        Purpose = 9,
        Competition = 10,
        Program = 11,
        ScientificSubOrganization = 12
    }
}
