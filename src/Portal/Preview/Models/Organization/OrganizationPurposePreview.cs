/*
 * Pairs a purpose's lot id with its basic data, for an organization preview.
 */
using LanriZa.PurposeModule.Models;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationPurposePreview
    {
        public int PurposeLotId { get; set; }
        public PurposeBasic PurposeBasic { get; set; }
    }
}
