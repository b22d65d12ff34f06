/*
 * Organization kinds for a complex, each with an explicit value and a display Description
 * attribute.
 */
using System.ComponentModel;

namespace LanriZa.ComplexModule.Enums
{
    public enum OrganizationTypeEnum
    {
        [Description("Финансираща организация")]
        Financing = 1,
        [Description("Научна организация")]
        Scientific = 2,
        [Description("Извън РНД")]
        OutOfRND = 3
    }
}
