/*
 * Links a child organization's lot id to its basic preview.
 */
namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationChildOrganizationsPreview
    {
        public int OrganizationLotId { get; set; }
        public OrganizationBasicPreview OrganizationBasicPreview { get; set; }
    }
}
