/*
 * Pairs an academic title with the lot id and basic data of its organization, and with the basic
 * data of its faculty.
 */
using LanriZa.OrganizationModule;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.Preview.Models.Scientist
{
    public class ScientistAcademicTitlePreview
    {
        public ScientistAcademicTitle ScientistAcademicTitle { get; set; }
        public int OrganizationLotId { get; set; }
        public OrganizationBasic OrganizationBasic { get; set; }
        public OrganizationBasic OrganizationFacultyBasic { get; set; }
    }
}
