using System.ComponentModel;

namespace LanriZa.Reports.Dtos
{
    /// <summary>
    /// The fund an application for financing goes to (fundingapplication.fund).
    /// </summary>
    public enum AppType
    {
        [Description("Без филтър")]
        NotDefined = 0,

        [Description("Комплексно финансиране от НИФ")]
        Common = 1,

        [Description("НСФ (небюджетно)")]
        Snf = 2,

        [Description("НСФ (бюджетно)")]
        Rg = 3,

        [Description("Инфраструктурни проекти при НИФ и НСФ")]
        Infrastructure = 4
    }
}
