/*
 * Groups a purpose's basic preview, its financing information and previews of its results into one
 * container with no logic of its own.
 */
using LanriZa.Portal.Preview.Models.Purpose;
using LanriZa.PurposeModule.Models;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models
{
    public class PurposePreview
    {
        public PurposeBasicPreview PurposeBasicPreview { get; set; }
        public PurposeFinancingInformation PurposeFinancingInformation { get; set; }
        public IEnumerable<PurposeResultPreview> PurposeResultPreviews { get; set; }
    }
}
