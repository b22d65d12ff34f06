/*
 * Lot type for scientist records, adding one optional person id.
 */
using AbInfrastructure.Register;

namespace LanriZa.ScientistModule
{
    public class ScientistLot : Lot
    {
        public int? RegisterDissertationsPersonId { get; set; }
    }
}
