// Starts the stand-ins for the outside servers the back end calls (sign-in, RAS register, RAS
// portal, EMS document system, helpdesk, SMTP), each on the address the back end's configuration
// file names for it.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class StandInServers : IDisposable
    {
        private readonly List<IDisposable> servers = new List<IDisposable>();

        private StandInServers(string mailFolder, string helpdeskFolder)
        {
            MailFolder = mailFolder;
            HelpdeskFolder = helpdeskFolder;
        }

        /// <summary>
        /// Folder holding one .eml file for each message the SMTP stand-in received.
        /// </summary>
        public string MailFolder { get; private set; }

        /// <summary>
        /// Folder holding one unit-N.json file for each helpdesk ticket.
        /// </summary>
        public string HelpdeskFolder { get; private set; }

        /// <summary>
        /// The addresses each stand-in listens on, for the start message.
        /// </summary>
        public List<string> Addresses { get; } = new List<string>();

        /// <summary>
        /// Starts every stand-in whose address the configuration file gives; the folders default
        /// to ones under the system's temporary folder. Dispose stops them.
        /// </summary>
        public static StandInServers Start(string configurationPath, string mailFolder = null, string helpdeskFolder = null)
        {
            var configuration = JObject.Parse(File.ReadAllText(configurationPath));
            var root = Path.Combine(Path.GetTempPath(), "lanriza-stand-ins");
            var result = new StandInServers(
                Path.GetFullPath(mailFolder ?? Path.Combine(root, "mail")),
                Path.GetFullPath(helpdeskFolder ?? Path.Combine(root, "helpdesk")));
            try
            {
                result.StartAll(configuration);
            }
            catch
            {
                result.Dispose();
                throw;
            }
            return result;
        }

        private void StartAll(JObject configuration)
        {
            var key = (string)configuration["AuthenticationKey"];
            var tickets = new Tickets(key);

            var signIn = Url(configuration, "signIn");
            if (signIn != null) Http(new SignInServer(key), signIn);

            var rasConnectionString = (string)configuration["RasDbConnectionString"];
            var rasStore = new RasStore(rasConnectionString);
            var ras = Url(configuration, "ras");
            if (ras != null) Http(new RasServer(rasStore, tickets), ras);
            var rasPortal = Url(configuration, "rasPortal");
            if (rasPortal != null) Http(new RasPortalServer(rasStore), rasPortal);

            var ems = Url(configuration, "ems");
            if (ems != null) Http(new EmsServer((string)configuration["EmsDbConnectionString"], tickets), ems);

            var helpdesk = Url(configuration, "helpdesk");
            if (helpdesk != null)
            {
                var feedback = configuration["FeedbackConfiguration"];
                Http(new HelpdeskServer((string)feedback?["Username"], (string)feedback?["Password"], HelpdeskFolder), helpdesk);
            }

            var email = configuration["EmailConfiguration"];
            var smtpHost = (string)email?["SmtpClientHost"];
            var smtpPort = (int?)email?["SmtpClientPort"];
            if (smtpHost != null && smtpPort.HasValue)
            {
                var smtp = new SmtpServer(MailFolder);
                servers.Add(smtp);
                smtp.Start(smtpHost, smtpPort.Value);
                Addresses.Add("smtp://" + smtpHost + ":" + smtpPort.Value + " (messages in " + MailFolder + ")");
            }
        }

        private static string Url(JObject configuration, string name)
        {
            var urls = configuration["Urls"] as JObject;
            var url = urls?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return url == null ? null : (string)url;
        }

        private void Http(HttpStandIn server, string url)
        {
            servers.Add(server);
            server.Start(url);
            Addresses.Add(url);
        }

        public void Dispose()
        {
            foreach (var server in servers)
            {
                server.Dispose();
            }
            servers.Clear();
        }
    }
}
