/*
 * Complex-module lot user type, adding nothing to the LotUser it inherits.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.AuthorizedRepresentative;




namespace LanriZa.Lots.ComplexModule.Models
{
	public class ComplexLotUser : LanriZa.AuthorizedRepresentative.LotUser
	{
		public ComplexLotUser()
		{
		}
	}
}
