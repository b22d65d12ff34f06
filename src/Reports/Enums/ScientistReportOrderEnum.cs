/*
 * Sort keys for scientist reports, numbered 1 to 5 in order.
 */
namespace LanriZa.Reports.Enums
{
    public enum ScientistReportOrderEnum
    {
        OrganizationName = 1,
        ScientistCount,
        PublicationCount,
        DoctorCount,
        DoctorOfScienceCount
    }
}
