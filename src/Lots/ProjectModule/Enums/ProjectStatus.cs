/*
 * Project statuses, unfinished (1) or finished (2), each with display text.
 */
using System.ComponentModel;

namespace LanriZa.Lots.ProjectModule.Enums
{
    public enum ProjectStatus
    {
        [Description("Неприключен")]
        Unfinished = 1,
        [Description("Приключен")]
        Finished
    }
}
