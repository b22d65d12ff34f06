/*
 * Extends the scientist report row for the academic title report with faculty child rows, a parent
 * lot, an order number and a flag for bold Excel output.
 */
namespace LanriZa.Reports.Dtos
{
    using System.Collections.Generic;

    public class ScientistAcademicTitleDto : ScientistReportDto
    {
        public bool HasFaculty { get; set; }

        public int? ParentLotId { get; set; }

        public List<ScientistFacultyAcademicTitleDto> Faculties { get; set; }

        public int? OrderNumber { get; set; }

        public bool BoldExcelField { get; set; }

        /// <summary>
        /// Returns what FieldName gives for the OrganizationName property, taken from a lambda
        /// rather than a literal.
        /// </summary>
        public static string FieldToBold
        {
            get => FieldName<ScientistReportDto>.Property(p => p.OrganizationName);
        }

        /// <summary>
        /// Starts Faculties empty so rows can be added without a null check.
        /// </summary>
        public ScientistAcademicTitleDto()
        {
            this.Faculties = new List<ScientistFacultyAcademicTitleDto>();
        }
    }
}
