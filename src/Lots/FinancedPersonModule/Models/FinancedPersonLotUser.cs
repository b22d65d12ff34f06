/*
 * Financed-person lot user type that adds nothing to the LotUser it inherits.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.AuthorizedRepresentative;




namespace LanriZa.Lots.FinancedPersonModule.Models
{
	public class FinancedPersonLotUser : LanriZa.AuthorizedRepresentative.LotUser
	{
		public FinancedPersonLotUser()
		{
		}
	}
}
