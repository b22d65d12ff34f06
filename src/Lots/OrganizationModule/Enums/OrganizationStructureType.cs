/*
 * Organization structure filters valued 1 to 3, each with a display Description.
 */
using System.ComponentModel;

namespace LanriZa.Lots.OrganizationModule.Enums
{
    public enum OrganizationStructureType
    {
        [Description("Всички")]
        All = 1,
        [Description("Основна")]
        Main,
        [Description("Подчинена")]
        Child
    }
}
