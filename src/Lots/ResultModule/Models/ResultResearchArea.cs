/*
 * Entity row linking a result basic record, by ResultBasicId, to one research area whose id may be
 * null.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Lots.ResultModule.Models
{
    public class ResultResearchArea : Entity
    {
        public int ResultBasicId { get; set; }

        public int? ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }
    }
}
