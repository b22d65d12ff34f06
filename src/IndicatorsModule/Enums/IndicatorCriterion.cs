/*
 * Indicator criteria, primary or additional, numbered from 1.
 */
namespace LanriZa.IndicatorsModule.Enums
{
    public enum IndicatorCriterion
    {
        Primary = 1,
        Additional
    }
}
