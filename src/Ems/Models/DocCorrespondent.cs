namespace LanriZa.Ems.Models
{
    /// <summary>
    /// Link between a document and a correspondent. DocCorrespondentType gives the correspondent's
    /// role on that document.
    /// </summary>
    public class DocCorrespondent
    {
        public int DocId { get; set; }

        public int CorrespondentId { get; set; }

        public Correspondent Correspondent { get; set; }

        /// <summary>
        /// Към входящите документи е Изпращач. Към изходящи Получател
        /// </summary>
        public int? CorrespondentContactId { get; set; }

        /// <summary>
        /// Role of the correspondent on this document.
        /// </summary>
        public DocCorrespondentType DocCorrespondentType { get; set; }

        public bool? IsDocExchanged { get; set; }
    }
}
