/*
 * Gathers one scientist commit into a single tree: lot id, basic data and address, collections of
 * academic ranks, academic titles, honorable titles, languages and publications, and the other
 * data. ScientistOther is the only member that is not one of the Rnd DTO types in this namespace.
 */
using System.Collections.Generic;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class ScientistCommitFromRasDto
    {
        public int LotId { get; set; }
        public ScientistBasicRndDto ScientistBasic { get; set; }
        public CorrespondanceRndDto Correspondence { get; set; }
        public IEnumerable<AcademicRankRndDto> AcademicRanks { get; set; }
        public IEnumerable<AcademicTitleRndDto> AcademicTitles { get; set; }
        public IEnumerable<HonorableTitleRndDto> HonorableTitles { get; set; }
        public IEnumerable<LanguageSkillRndDto> Languages { get; set; }
        public ScientistOther ScientistOther { get; set; }
        public IEnumerable<ScientistPublicationRndDto> Publications { get; set; }
    }
}
