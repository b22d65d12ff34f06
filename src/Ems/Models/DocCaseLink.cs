namespace LanriZa.Ems.Models
{
    /// <summary>
    /// Link kept by the document system between a register entry and a document case. CaseId is
    /// the root document of the case and DocId the linked document when it differs from the root;
    /// both are empty once the entry is unlinked.
    /// </summary>
    public class DocCaseLink
    {
        public int Id { get; set; }

        public string RegisterName { get; set; }

        public int RegisterEntryId { get; set; }

        public int? CaseId { get; set; }

        public int? DocId { get; set; }
    }
}
