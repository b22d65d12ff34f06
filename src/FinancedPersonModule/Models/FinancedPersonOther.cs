/*
 * Experience, key words and research areas of a financed person. Each text field has an Alt
 * counterpart. The constructor starts the research-area collection empty, so it is never null on
 * new instances.
 */
using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;
using LanriZa.Lots.FinancedPersonModule.Models;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonOther : Entity
    {
        public string Experience { get; set; }

        public string ExperienceAlt { get; set; }

        public string KeyWords { get; set; }

        public string KeyWordsAlt { get; set; }

        public ICollection<FinancedPersonOtherResearchArea> FinancedPersonOtherResearchAreas { get; set; }

        public FinancedPersonOther()
        {
            FinancedPersonOtherResearchAreas = new List<FinancedPersonOtherResearchArea>();
        }
    }
}
