/*
 * Pairs a complex's basic data with its lot id, for a financing organization preview.
 */
using LanriZa.ComplexModule.Models;

namespace LanriZa.Portal.Preview.Models.FinancingOrganization
{
    public class FinancingOrganizationComplexPreview
    {
        public ComplexBasic ComplexBasic { get; set; }
        public int ComplexLotId { get; set; }
    }
}
