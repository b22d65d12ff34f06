/*
 * Nomenclature entry for indicator kinds, adding a NameAlt string and an IndicatorCriterion value.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.IndicatorsModule.Enums;

namespace LanriZa.IndicatorsModule.Nomenclatures
{
    public class IndicatorType : Nomenclature
    {
        public string NameAlt { get; set; }
        public IndicatorCriterion Criterion { get; set; }
    }
}
