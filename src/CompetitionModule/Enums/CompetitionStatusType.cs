/*
 * Competition statuses numbered from 1, each with a Description attribute holding display text.
 */
using System.ComponentModel;

namespace LanriZa.CompetitionModule.Enums
{
    public enum CompetitionStatusType
    {
        [Description("Обявен")]
        Аnnounced = 1,
        [Description("Анулиран")]
        Canceled,
        [Description("Приключен")]
        Finished
    }
}
