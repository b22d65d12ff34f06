/*
 * Combines a complex's basic and correspondence sections, previews of its organizations and its
 * lot number into one container that holds data only.
 */
using LanriZa.ComplexModule.Models;
using LanriZa.Portal.Preview.Models.Complex;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models
{
    public class ComplexPreview
    {
        public ComplexBasic ComplexBasic { get; set; }
        public ComplexCorrespondence ComplexCorrespondence { get; set; }
        public IEnumerable<ComplexOrganizationPreview> ComplexOrganizationPreviews { get; set; }
        public int ComplexLotNumber { get; set; }
    }
}
