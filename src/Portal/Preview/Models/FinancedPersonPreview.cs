/*
 * Holds a financed person's basic, correspondence, other and financing sections together. Each
 * section is a single object, not a list.
 */
using LanriZa.FinancedPersonModule.Models;

namespace LanriZa.Portal.Preview.Models
{
    public class FinancedPersonPreview
    {
        public FinancedPersonBasic FinancedPersonBasic { get; set; }
        public FinancedPersonCorrespondence FinancedPersonCorrespondence { get; set; }
        public FinancedPersonOther FinancedPersonOther { get; set; }
        public FinancedPersonFinancing FinancedPersonFinancing { get; set; }
    }
}
