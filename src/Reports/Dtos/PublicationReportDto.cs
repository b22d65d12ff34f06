/*
 * Holds one publication row for a report, with every field, year included, kept as text.
 */
namespace LanriZa.Reports.Dtos
{
    public class PublicationReportDto
    {
        public string Name { get; set; }

        public string PublicationTypeName { get; set; }

        public string Year { get; set; }

        public string Edition { get; set; }

        public string PublicationIndex { get; set; }

        public string CoAuthors { get; set; }

        public string OriginalTitle { get; set; }
    }
}
