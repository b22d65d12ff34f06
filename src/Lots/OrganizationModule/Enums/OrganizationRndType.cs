/*
 * Registration kinds that start at 0, so the default value is OutRnd; each has a display
 * Description.
 */
using System.ComponentModel;

namespace LanriZa.Lots.OrganizationModule.Enums
{

    public enum OrganizationRndType
    {
        [Description("Извън РНД")]
        OutRnd = 0,

        [Description("Вписан в РНД")]
        InRnd = 1,

        [Description("ВАК")]
        Vak = 2,

        [Description("Няма подчиненост")]
        WithoutSubordinate = 3
    }
}
