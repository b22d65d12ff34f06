/*
 * Declares a correspondence data object with no members.
 */
namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    public class FinancingOrganizationCorrespondenceDo
    {
    }
}
