/*
 * Pairs an academic rank with the lot id and basic data of the organization behind it.
 */
using LanriZa.OrganizationModule;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.Preview.Models.Scientist
{
    public class ScientistAcademicRankPreview
    {
        public ScientistAcademicRank ScientistAcademicRank { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }

        /// <summary>
        /// The argument must not be null. When the rank has an OrganizationCommit, that commit's
        /// LotId and basic entity are copied. The entity is null if the commit has no basic part.
        /// Without a commit, OrganizationLotId stays 0 and OrganizationBasic stays null.
        /// </summary>
        public static ScientistAcademicRankPreview FromScientistAcademicRank(ScientistAcademicRank scientistAcademicRank)
        {
            var scientistAcademicRankPreview = new ScientistAcademicRankPreview()
            {
                ScientistAcademicRank = scientistAcademicRank,
            };

            if (scientistAcademicRank.OrganizationCommit != null)
            {
                scientistAcademicRankPreview.OrganizationBasic = scientistAcademicRank.OrganizationCommit.OrganizationBasicPart?.Entity;
                scientistAcademicRankPreview.OrganizationLotId = scientistAcademicRank.OrganizationCommit.LotId;
            }

            return scientistAcademicRankPreview;
        }
    }
}
