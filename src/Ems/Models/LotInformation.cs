/*
 * Short lot summary with the commit id, basic part name, commit state from
 * AbInfrastructure.Register and lot number.
 */
using AbInfrastructure.Register;

namespace LanriZa.Ems.Models
{
    public class LotInformation
    {
        public int CommitId { get; set; }
        public string BasicPartName { get; set; }
        public CommitState CommitState { get; set; }
        public int LotNumber { get; set; }
    }
}
