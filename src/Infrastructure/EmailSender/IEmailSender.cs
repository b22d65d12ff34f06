/*
 * Contract for sending one email through a settable SmtpClient and returning its delivery status.
 */
using System.Net.Mail;

namespace LanriZa.Infrastructure.EmailSender
{
    public interface IEmailSender
    {
        SmtpClient SmtpClient { get; set; }

        EmailStatus Send(EmailAddressee emailAddressee);
    }
}
