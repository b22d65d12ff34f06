namespace LanriZa.Reports.Controllers
{
    /// <summary>
    /// One organisation of the publication statistics export (ReportController.SetExports): its scientists,
    /// their publications and how many of these are indexed in Scopus (by the journal's SJR and SNIP
    /// quartile) and in Web of Science (by index). The per-publication row of the other reports is
    /// LanriZa.Reports.Dtos.PublicationReportDto; inside this namespace this type is meant.
    /// </summary>
    public class PublicationReportDto
    {
        public int OrganizationLotId { get; set; }

        public string OrganizationName { get; set; }

        public int ScientistCount { get; set; }

        public int PublicationCount { get; set; }

        public int PublicationScopusCount { get; set; }

        public int PublicationWosCount { get; set; }

        public int PublicationScopusSjrMedianCount { get; set; }

        public int PublicationScopusSjrQ1Count { get; set; }

        public int PublicationScopusSjrQ2Count { get; set; }

        public int PublicationScopusSjrQ3Count { get; set; }

        public int PublicationScopusSjrQ4Count { get; set; }

        public int PublicationScopusSNIPMedianCount { get; set; }

        public int PublicationScopusSNIPQ1Count { get; set; }

        public int PublicationScopusSNIPQ2Count { get; set; }

        public int PublicationScopusSNIPQ3Count { get; set; }

        public int PublicationScopusSNIPQ4Count { get; set; }

        public int PublicationWosAIS { get; set; }

        public int PublicationWosAIH { get; set; }

        public int PublicationWosESCI { get; set; }

        public int PublicationWosCCR { get; set; }

        public int PublicationWosSCIE { get; set; }

        public int PublicationWosSSCI { get; set; }

        public int PublicationWosAHCI { get; set; }
    }
}
