namespace LanriZa.Reports.Dtos
{
    /// <summary>
    /// One scientist of the report of scientific areas by faculty: the unit and faculty of the
    /// current academic rank and the professional fields of the scientist's ranks and degrees.
    /// </summary>
    public class ScientistFakeDomainReportDto
    {
        public int? RowNumber { get; set; }

        public string ScientistName { get; set; }

        public string CurrentDepartmentName { get; set; }

        public string FacultyName { get; set; }

        /// <summary>
        /// Code and name of each professional field, separated by "; ".
        /// </summary>
        public string Domains { get; set; }
    }
}
