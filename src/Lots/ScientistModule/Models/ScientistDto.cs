/*
 * Carries a scientist lot's data between layers as one object: an optional lot number, three
 * single sections and five lists of entries.
 */
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using System.Collections.Generic;

namespace LanriZa.Lots.ScientistModule.Models
{

    public class ScientistDto
    {
        public int? ScientistLotNumber { get; set; }
        public ScientistBasicDto ScientistBasic { get; set; }
        public ScientistOtherDto ScientistOther { get; set; }
        public ScientistCorrespondenceDto ScientistCorrespondence { get; set; }
        public ICollection<LanguageSkillDto> LanguageSkill { get; set; }
        public ICollection<PublicationDto> Publication { get; set; }
        public ICollection<ScientistAcademicTitleDto> ScientistAcademicTitle { get; set; }
        public ICollection<ScientistHonorableTitleDto> ScientistHonorableTitle { get; set; }
        public ICollection<ScientistAcademicRankDto> ScientistAcademicRank { get; set; }

        /// <summary>
        /// Every list starts empty, so callers can add entries or loop over them without null
        /// checks. The three single sections and the lot number start as null.
        /// </summary>
        public ScientistDto()
        {
            LanguageSkill = new List<LanguageSkillDto>();
            Publication = new List<PublicationDto>();
            ScientistAcademicTitle = new List<ScientistAcademicTitleDto>();
            ScientistAcademicRank = new List<ScientistAcademicRankDto>();
            ScientistHonorableTitle = new List<ScientistHonorableTitleDto>();
        }
    }
}
