/*
 * Stores one language skill of a scientist. It holds the language and the reading, writing and
 * speaking levels as nullable foreign keys, and each navigation property is marked SkipUpdate.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;

namespace LanriZa.ScientistModule
{
    public class LanguageSkill : Entity
    {
        public int? LanguageId { get; set; }
        [SkipUpdate]
        public Language Language { get; set; }
        public int? ReadingId { get; set; }
        [SkipUpdate]
        public LanguageSkillLevel Reading { get; set; }
        public int? WritingId { get; set; }
        [SkipUpdate]
        public LanguageSkillLevel Writing { get; set; }
        public int? SpeakingId { get; set; }
        [SkipUpdate]
        public LanguageSkillLevel Speaking { get; set; }
    }

    
}
