/*
 * Pairs a scientist's basic data with its lot number.
 */
using LanriZa.ScientistModule;

namespace LanriZa.Portal.Preview.Models.Scientist
{
    public class ScientistBasicPreview
    {
        public int ScientistLotNumber { get; set; }
        public ScientistBasic ScientistBasic { get; set; }
    }
}
