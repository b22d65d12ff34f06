/*
 * Carries a scientist's commit id, lot id and basic data, along with collections of academic ranks
 * and titles.
 */
using LanriZa.ScientistModule;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationScientistPreview
    {
        public int ScientistCommitId { get; set; }
        public int ScientistLotId { get; set; }
        public ScientistBasic ScientistBasic { get; set; }
        public ICollection<ScientistAcademicRank> ScientistAcademicRanks { get; set; }
        public ICollection<ScientistAcademicTitle> ScientistAcademicTitles { get; set; }

        /// <summary>
        /// Both collections start as empty lists, so callers can add to them without a null check.
        /// </summary>
        public OrganizationScientistPreview()
        {
            ScientistAcademicRanks = new List<ScientistAcademicRank>();
            ScientistAcademicTitles = new List<ScientistAcademicTitle>();
        }
    }
}
