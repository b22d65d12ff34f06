/*
 * Transfer shape for a scientist's other research area, holding a NomenclatureCode-marked
 * ResearchAreaDto.
 */
using LanriZa.Infrastructure.Attributes;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Lots.ScientistModule.Models
{
    public class ScientistOtherResearchAreaDto
    {
        [NomenclatureCode]
        public ResearchAreaDto ResearchArea { get; set; }
    }
}
