/*
 * Describes a file attached to a document: the id of its document, its name, whether it is
 * internal or public, and where it came from. Both enums carry Description attributes with display
 * text.
 */
using System.ComponentModel;

namespace LanriZa
{
    public enum DocFileKind
    {
        [Description("Вътрешен файл")]
        PrivateAttachedFile = 1,
        [Description("Публичен файл")]
        PublicAttachedFile = 2
    }

    /// <summary>
    /// Values are explicit and skip 4, so code must not assume a contiguous range.
    /// </summary>
    public enum DocFileOriginType
    {
        [Description("Прикачен файл")]
        AttachedFile = 1,
        [Description("Електронен документ")]
        RioFile = 2,
        [Description("Прикачен файл в електронен документ")]
        RioAttachedFile = 3,
        [Description("Прикачен файл на обработена преписка")]
        AttachedFileProccessedDoc = 5
    }

    /// <summary>
    /// File attached to a document of the document system; DocId names the document it belongs to.
    /// </summary>
    public class DocFile
    {
        public int Id { get; set; }

        public int DocId { get; set; }

        public string Name { get; set; }

        public DocFileKind DocFileKind { get; set; }

        public DocFileOriginType DocFileOriginType { get; set; }
    }
}
