/*
 * Entity row linking a scientist's other record, by ScientistOtherId, to one research area whose
 * id may be null.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Lots.ScientistModule.Models
{
    public class ScientistOtherResearchArea : Entity
    {
        public int ScientistOtherId { get; set; }

        public int? ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }
    }
}
