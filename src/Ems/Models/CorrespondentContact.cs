/*
 * A named email contact of a correspondent, with CorrespondentId as the key, Correspondent as the
 * loaded object, and its own IsActive and Version.
 */
namespace LanriZa.Ems.Models
{
    public class CorrespondentContact
    {
        public int CorrespondentContactId { get; set; }
        public int CorrespondentId { get; set; }
        public Correspondent Correspondent { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsActive { get; set; }
        public int Version { get; set; }
    }
}
