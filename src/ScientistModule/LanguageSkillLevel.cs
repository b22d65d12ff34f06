/*
 * Defines the language skill level as a code-based nomenclature with an alternative name, plus a
 * matching code DTO.
 */
using LanriZa.Infrastructure.NomenclatureCode;
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.ScientistModule
{
    public class LanguageSkillLevel : NomenclatureCode
    {
        public string NameAlt { get; set; }
    }

    public class LanguageSkillLevelDto : NomenclatureCodeDto
    {
    }
}
