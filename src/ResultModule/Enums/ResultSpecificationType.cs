/*
 * Whether a result is tied to a project or a purpose.
 */
namespace LanriZa.ResultModule.Enums
{
    using System.ComponentModel;

    public enum ResultSpecificationType
    {
        [Description("Проект")]
        Project = 1,

        [Description("Цел")]
        Purpose = 2,
    }
}
