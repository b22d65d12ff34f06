/*
 * Email delivery states numbered from 1 in declaration order.
 */
namespace LanriZa.Infrastructure.EmailSender
{
    public enum EmailStatus
    {
        Pending = 1,
        Delivered,
        Failed
    }
}
