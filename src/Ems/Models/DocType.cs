/*
 * A document type given as an id and a display name.
 */
namespace LanriZa.Ems.Models
{
    public class DocType
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }
}
