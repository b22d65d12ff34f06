/*
 * Lot for results, adding a parent lot id that Post sets to the organization lot.
 */
using AbInfrastructure.Register;

namespace LanriZa.ResultModule.Models
{
    /// <summary>
    /// Лот результата
    /// </summary>
    public class ResultLot : Lot
    {
        public int? ParentLotId { get; set; }

    }
}
