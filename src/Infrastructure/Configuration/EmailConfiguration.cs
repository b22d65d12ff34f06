/*
 * Holds the e-mail settings read from configuration: SMTP connection and credentials, the e-mail
 * job's interval and batch size, and address settings.
 */
using System.Collections.Generic;

namespace LanriZa.Infrastructure.Configuration
{
    public class EmailConfiguration
    {
        /// <summary>
        /// Read by EmailsJob as its period in seconds.
        /// </summary>
        public int EmailsJobIntervalInSeconds { get; set; }
        public string SmtpClientHost { get; set; }
        public int SmtpClientPort { get; set; }
        public string SmtpNetworkCredentialName { get; set; }
        public string SmtpNetworkCredentialPassword { get; set; }
        public string SmtpNetworkCredentialDomain { get; set; }
        public bool SmtpNetworkCredentialEnableSsl { get; set; }
        /// <summary>
        /// Upper bound on pending addressees EmailsJob handles per run; zero means none are picked.
        /// </summary>
        public int MailsToBeSentCount { get; set; }

        public string DefaultAccount { get; set; }
        public ICollection<string> SendMailsToUsers { get; set; }

        public bool SmtpSkipSslCertificateValidation { get; set; }

        public EmailConfiguration()
        {
            // Starts empty so the list isn't null when the configuration leaves it out.
            SendMailsToUsers = new List<string>();
        }
    }
}
