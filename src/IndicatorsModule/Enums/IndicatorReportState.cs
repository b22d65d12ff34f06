/*
 * Indicator report states: draft (1) or published (2).
 */
namespace LanriZa.IndicatorsModule.Enums
{
    public enum IndicatorReportState
    {
        Draft = 1,
        Published
    }
}
