/*
 * Faculty row for the research area report that adds nothing to its base.
 */
namespace LanriZa.Reports.Dtos
{
    public class ScientistFacultyAcademicTitleResearchAreaDto : ScientistFacultyAcademicTitleDto
    {
    }
}
