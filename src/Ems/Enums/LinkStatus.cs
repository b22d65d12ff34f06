/*
 * Link status, either current or historical, numbered from 1.
 */
namespace LanriZa.Ems.Enums
{
    public enum LinkStatus
    {
        Actual = 1,
        History
    }
}
