/*
 * Holds one row of the open-data report, which Dapper fills from the column aliases of the same
 * names in OpenDataReportService's query.
 */
namespace LanriZa.ReportsAdmin.Dtos
{
    public class OpenDataReportDto
    {
        public int LotNumber { get; set; }
        public string Type { get; set; }
        public string Structure { get; set; }
        public string MainOrganizationName { get; set; }
        public string OrganizationName { get; set; }
        public string Uic { get; set; }
        public string Address { get; set; }
        public string Website { get; set; }
    }
}
