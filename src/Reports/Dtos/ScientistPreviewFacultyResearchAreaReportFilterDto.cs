namespace LanriZa.Reports.Dtos
{
    /// <summary>
    /// Filter of the spreadsheet download of the research area report by faculty. It takes the same
    /// values as the on-screen report filter; PartType picks academic ranks or academic degrees.
    /// </summary>
    public class ScientistPreviewFacultyResearchAreaReportFilterDto : ScientistPreviewFacultyResearchAreaFilterDto
    {
    }
}
