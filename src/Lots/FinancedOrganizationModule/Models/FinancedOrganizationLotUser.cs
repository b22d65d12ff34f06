/*
 * Financed-organization lot user type that inherits all of its members from LotUser, with nothing
 * added.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.AuthorizedRepresentative;




namespace LanriZa.Lots.FinancedOrganizationModule.Models
{
	public class FinancedOrganizationLotUser : LanriZa.AuthorizedRepresentative.LotUser
	{

		public FinancedOrganizationLotUser()
		{
		}
	}
}
