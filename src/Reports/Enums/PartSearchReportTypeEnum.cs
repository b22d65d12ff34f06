/*
 * Report kinds for part search; AcademicDegree implicitly takes 2.
 */
namespace LanriZa.Reports.Enums
{
    public enum PartSearchReportTypeEnum
    {
        AcademicRank = 1,
        AcademicDegree
    }
}
