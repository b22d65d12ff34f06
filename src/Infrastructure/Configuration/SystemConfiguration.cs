/*
 * Root of the settings that ConfigurationProvider deserializes from configuration.json: connection
 * strings, URLs, the e-mail, feedback and portal sections, and feature switches.
 */
using System.Collections.Generic;

namespace LanriZa.Infrastructure.Configuration
{
    public class SystemConfiguration
    {
        public string MainDbConnectionString { get; set; }
        public string LogDbConnectionString { get; set; }
        public string BlobDbConnectionString { get; set; }
        public string EmsDbConnectionString { get; set; }
        public string RasDbConnectionString { get; set; }

        public Dictionary<string, string> Urls { get; set; }
        public string RegisterDissertationsConnectionString { get; set; }
        /// <summary>
        /// EmailsJob reads its SMTP settings, interval and batch size from this section; if it is
        /// null, reading that job's Period throws.
        /// </summary>
        public EmailConfiguration EmailConfiguration { get; set; }
        public bool EnableEmailsJob { get; set; }

        public bool EnableNsiEmailSend { get; set; }

        /// <summary>
        /// CreateNewSpecialityEmail creates one e-mail per address in this list.
        /// </summary>
        public List<string> NsiEmailAddresses { get; set; }
        public bool EnableFeedback { get; set; }

        public FeedbackConfiguration FeedbackConfiguration { get; set; }
        public PortalConfigurations PortalConfigurations { get; set; }

        /// <summary>
        /// Key that protects the bearer tickets of the sign-in service.
        /// </summary>
        public string AuthenticationKey { get; set; }
    }
}
