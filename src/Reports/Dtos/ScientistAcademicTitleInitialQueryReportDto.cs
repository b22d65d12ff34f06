/*
 * Holds one raw row of the academic title query: organization, optional faculty, scientist and
 * rank alias, with degree and publication counts to be rolled up.
 */
namespace LanriZa.Reports.Dtos
{
    public class ScientistAcademicTitleInitialQueryReportDto
    {
        public int OrganizationLotId { get; set; }
        public int? FacultyLotId { get; set; }
        public string OrganizationName { get; set; }
        public int? FacultyInitialPartId { get; set; }
        public string FacultyName { get; set; }
        public int ScientistLotId { get; set; }
        public string AcademicRankAlias { get; set; }
        public int DoctorOfScienceTitleCount { get; set; }
        public int DoctorTitleCount { get; set; }
        public int PublicationCount { get; set; }
    }
}
