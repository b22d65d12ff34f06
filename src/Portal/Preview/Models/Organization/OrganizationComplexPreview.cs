/*
 * Pairs a complex's basic data with its lot id, for an organization preview.
 */
using LanriZa.ComplexModule.Models;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationComplexPreview
    {
        public ComplexBasic ComplexBasic { get; set; }
        public int ComplexLotId { get; set; }
    }
}
