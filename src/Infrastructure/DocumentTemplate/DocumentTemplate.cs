/*
 * Record pairing an alias with a template stored as raw bytes.
 */
namespace LanriZa.Infrastructure.DocumentTemplate
{
    public class DocumentTemplate
    {
        public int Id { get; set; }
        public string Alias { get; set; }
        public byte[] Template { get; set; }
    }
}
