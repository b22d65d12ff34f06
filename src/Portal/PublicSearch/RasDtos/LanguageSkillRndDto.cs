/*
 * Reuses LanguageSkill unchanged; NotMapped keeps entity mapping from treating it as a table.
 */
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    [NotMapped]
    public class LanguageSkillRndDto : LanguageSkill
    {
       
    }
}
