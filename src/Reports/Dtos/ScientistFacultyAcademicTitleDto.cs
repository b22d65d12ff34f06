/*
 * Faculty row for the academic title report, adding an optional initial part id.
 */
namespace LanriZa.Reports.Dtos
{
    public class ScientistFacultyAcademicTitleDto : ScientistReportDto
    {
        public int? InitialPartId { get; set; }
    }
}
