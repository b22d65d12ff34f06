/*
 * A scientist-specific LotUser type that adds no members of its own.
 */
using LanriZa.AuthorizedRepresentative;

namespace LanriZa.Lots.ScientistModule.Models
{
    public class ScientistLotUser : LotUser
    {

    }
}
