/*
 * Application processing states numbered from 1 in declaration order.
 */
namespace LanriZa.Portal.Application.Enums
{
    public enum ApplicationState
    {
        Unprocessed = 1,
        Imported,
        Declined
    }
}
