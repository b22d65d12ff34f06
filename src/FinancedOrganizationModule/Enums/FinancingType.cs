/*
 * Financing kinds numbered from 1, each with a display Description attribute.
 */
using System.ComponentModel;

namespace LanriZa.FinancedOrganizationModule.Enums
{
    public enum FinancingType
    {
        [Description("Национално")]
        National = 1,
        [Description("Международно")]
        International,
        [Description("Друго")]
        Other
    }
}
