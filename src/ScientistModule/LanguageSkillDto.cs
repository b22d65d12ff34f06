/*
 * Carries a language skill over the API. The language and the three skill levels are sent as
 * nomenclature DTOs marked NomenclatureCode rather than as ids. State and InitialPartId are marked
 * SkipUpdate and satisfy the two application interfaces.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;

namespace LanriZa.ScientistModule
{

    public class LanguageSkillDto : IApplicationInitialPartId, IApplicationState
    {
        [NomenclatureCode]
        public LanguageDto Language { get; set; }
        [NomenclatureCode]
        public LanguageSkillLevelDto Reading { get; set; }
        [NomenclatureCode]
        public LanguageSkillLevelDto Writing { get; set; }
        [NomenclatureCode]
        public LanguageSkillLevelDto Speaking { get; set; }

        [SkipUpdate]
        public AbInfrastructure.Register.PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
