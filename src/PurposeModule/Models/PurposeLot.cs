/*
 * Purpose lot whose ParentLotId is set by Post to the organization lot.
 */
using AbInfrastructure.Register;

namespace LanriZa.PurposeModule.Models
{
    public class PurposeLot : Lot
	{
		public int? ParentLotId { get; set; }
    }
}
