/*
 * Entity that records a link between one user id and one lot id.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.AuthorizedRepresentative
{
    public class LotUser : Entity
    {
        public int UserId { get; set; }
        public int LotId { get; set; }
    }
}
