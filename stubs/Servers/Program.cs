// Runs the stand-ins for the outside servers (see StandInServers) until the process is stopped.
using System;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the back end's configuration file, then optionally the mail folder and the
        /// helpdesk folder.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Servers.exe CONFIGURATION.json [MAIL-FOLDER] [HELPDESK-FOLDER]");
                return 2;
            }

            var stopped = new ManualResetEvent(false);
            using (var servers = StandInServers.Start(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null))
            {
                foreach (var address in servers.Addresses)
                {
                    Console.WriteLine("listening on " + address);
                }
                Console.WriteLine("helpdesk tickets in " + servers.HelpdeskFolder);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
