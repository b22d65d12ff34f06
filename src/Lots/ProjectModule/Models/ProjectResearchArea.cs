/*
 * Entity row linking a project basic record, by ProjectBasicId, to one research area whose id may
 * be null.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Lots.ProjectModule.Models
{
    public class ProjectResearchArea : Entity
    {
        public int ProjectBasicId { get; set; }

        public int? ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }
    }
}
