/*
 * Document statuses with explicit values that skip 2, each carrying a display Description.
 */
using System.ComponentModel;

namespace LanriZa.Ems.Models
{
    public enum DocStatus
    {
        [Description("Чернова")]
        Draft = 1,
        [Description("Обработен")]
        Processed = 3,
        [Description("Приключен")]
        Finished = 4,
        [Description("Отхвърлен")]
        Canceled = 5
    }
}
