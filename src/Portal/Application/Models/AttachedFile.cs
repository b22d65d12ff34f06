/*
 * Entity for a file attached to an application: name, MIME type, key, hash, size and description,
 * linked to its owning ApplicationWithCode by ApplicationId.
 */
using AbInfrastructure.EntityData.Models;


namespace LanriZa.Portal.Application.Models
{
    public class AttachedFile : Entity
    {
        public string Name { get; set; }

        public string MimeType { get; set; }

        public string Key { get; set; }

        public string Hash { get; set; }

        public int Size { get; set; }

        public int DbId { get; set; }

        public string Description { get; set; }

        public int ApplicationId { get; set; }

        public ApplicationWithCode Application { get; set; }
    }

}
