/*
 * Document directions valued 1 to 4, each with a Description attribute for display.
 */
using System.ComponentModel;

namespace LanriZa.Ems.Models
{
    public enum DocDirection
    {
        [Description("Входящ")]
        Incoming = 1,
        [Description("Вътрешен")]
        Internal = 2,
        [Description("Изходящ")]
        Outgoing = 3,
        [Description("Циркулярен")]
        InternalOutgoing = 4
    }
}
