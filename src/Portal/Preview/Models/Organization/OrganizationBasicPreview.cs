/*
 * Carries an organization's basic data and lot number, plus the lot id and basic data of a
 * subordinate organization.
 */
using LanriZa.OrganizationModule;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationBasicPreview
    {
        public int OrganizationLotNumber { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
        public int SubordinateOrganizationLotId { get; set; }
        public OrganizationBasic SubordinateOrganizationBasic { get; set; }
    }
}
