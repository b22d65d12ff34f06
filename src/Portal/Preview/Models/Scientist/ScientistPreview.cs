/*
 * Gathers the portal view of one scientist: its lot id, basic preview, correspondence and other
 * sections, language skills, publications, academic rank previews, an academic title preview and
 * honorable titles.
 */
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models.Scientist
{
    public class ScientistPreview
    {
        public int LotId { get; set; }
        public ScientistBasicPreview ScientistBasicPreview { get; set; }
        public ScientistCorrespondence ScientistCorrespondence { get; set; }
        public ScientistOther ScientistOther { get; set; }
        public IEnumerable<LanguageSkill> LanguageSkills { get; set; }
        public IEnumerable<Publication> Publications { get; set; }
        public IEnumerable<ScientistAcademicRankPreview> ScientistAcademicRankPreviews { get; set; }
        /// <summary>
        /// The academic title is held as a single preview, while ranks come as a list.
        /// </summary>
        public AcademicTitlePreview AcademicTitlePreview { get; set; }
        public IEnumerable<ScientistHonorableTitle> ScientistHonorableTitles { get; set; }
    }
}
