/*
 * Each flag tells whether the current user has any permission on lots of that kind.
 */
namespace LanriZa.AuthorizedRepresentative
{
    public class RepresentativeAccessDto
    {
        public bool OrganizationLots { get; set; }
        public bool ScientistLots { get; set; }
        public bool FinancingOrganizationLots { get; set; }
        public bool FinancedPersonLots { get; set; }
        public bool FinancedOrganizationLots { get; set; }
        public bool ComplexLots { get; set; }
    }
}
