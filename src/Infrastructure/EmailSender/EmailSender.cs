/*
 * Sends one recipient's copy of a stored email over SMTP and reports the outcome as an
 * EmailStatus. Send builds an HTML, UTF-8 message from the addressee's parent Email, with the
 * configured default account as sender, and hands it to the SmtpClient property, which must be
 * assigned beforehand. Failures are logged and returned as Failed rather than rethrown.
 */
using System.Net.Mail;
using System.Text;
using LanriZa.Infrastructure.Configuration;
using AbInfrastructure.EntityData;
using LanriZa.Infrastructure.Logger;
using System;

namespace LanriZa.Infrastructure.EmailSender
{
    public class EmailSender : IEmailSender
    {
        public static string emailRegex = "^[\\w\\-!#$%&'*+/=?^`{|}~.\"]+@([\\w]+[.-]?)+[\\w]\\.[\\w]+$";

        /// <summary>
        /// SmtpClient to send e-mails
        /// </summary>
        public SmtpClient SmtpClient { get; set; }

        private IDbContext context;
        private readonly ICustomLogger logger;
        public EmailSender(IDbContext context, ICustomLogger logger)
        {
            this.context = context;
            this.logger = logger;
        }

        /// <summary>
        /// Returns Delivered or Failed and does not change the addressee's EmailStatus or SentDate.
        /// emailAddressee.Email must be loaded, because the subject and body are read from it.
        /// </summary>
        public EmailStatus Send(EmailAddressee emailAddressee)
        {

            try
            {
                var mailMessage = new MailMessage()
                {
                    Subject = emailAddressee.Email.Subject,
                    Body = emailAddressee.Email.Body,
                    BodyEncoding = Encoding.UTF8,
                    IsBodyHtml = true,
                    From = new MailAddress(ConfigurationProvider.Configuration.EmailConfiguration.DefaultAccount)
                };
                mailMessage.To.Add(emailAddressee.Address);
                // The inner block covers only the SMTP call, and its log names the host, the
                // subject and the parent EmailId. The outer block catches errors raised while
                // building the message, such as a malformed sender or recipient address, and logs
                // the addressee's own Id instead.
                try
                {
                    SmtpClient.Send(mailMessage);
                    return EmailStatus.Delivered;
                }
                catch (Exception ex)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(string.Format("Error while sending email message from server {0}", SmtpClient.Host.ToString()));
                    sb.AppendLine(string.Format("Email: {0}", mailMessage.Subject)); ;
                    sb.AppendLine(string.Format("Email ID: {0}", emailAddressee.EmailId));
                    sb.AppendLine();
                    logger.LogException("EmailSender Exception: " + sb.ToString() + "\nGeneral exception: " + logger.GetDetailedExceptionInfo(ex));
                    return EmailStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                logger.LogException("EmailSender Exception: " + string.Format("Email ID={0} ", emailAddressee.Id) + "\nGeneral Exception: " + logger.GetDetailedExceptionInfo(ex));
                return EmailStatus.Failed;
            }
        }

    }
}
