/*
 * One indicator value inside an indicator report, typed by an IndicatorType nomenclature entry.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.IndicatorsModule.Nomenclatures;

namespace LanriZa.IndicatorsModule.Models
{
    public class Indicator : Entity
    {
        public int IndicatorReportId { get; set; }
        public int TypeId { get; set; }
        public IndicatorType Type { get; set; }
        /// <summary>
        /// Nullable, so an indicator can exist without a value.
        /// </summary>
        public double? Value { get; set; }
    }
}
