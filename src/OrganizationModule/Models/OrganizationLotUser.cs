using LanriZa.AuthorizedRepresentative;

namespace LanriZa.OrganizationModule.Models
{
	/// <summary>
	/// Subtype of LotUser for organization lots, adding no members of its own.
	/// </summary>
	public class OrganizationLotUser : LotUser
	{
	}
}
