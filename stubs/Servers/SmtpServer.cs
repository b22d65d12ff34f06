// Stands in for the mail server the e-mail jobs send through (an outside SMTP server): plain SMTP
// without TLS (EHLO/HELO, MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT, and AUTH accepted as given)
// that keeps each received message as a .eml file in a folder, its envelope in X-Envelope-From
// and X-Envelope-To lines in front.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Servers
{
    internal sealed class SmtpServer : IDisposable
    {
        /// <summary>
        /// Latin-1 maps every byte to one character and back, so messages are kept byte for byte.
        /// </summary>
        private static readonly Encoding Bytes = Encoding.GetEncoding("iso-8859-1");

        private readonly string folder;
        private TcpListener listener;
        private int count;

        public SmtpServer(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public void Start(string host, int port)
        {
            IPAddress address;
            if (!IPAddress.TryParse(host, out address)) address = IPAddress.Loopback;
            listener = new TcpListener(address, port);
            listener.Start();
            Task.Run(() => Listen());
        }

        private async Task Listen()
        {
            while (listener != null)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Session(client));
            }
        }

        private void Session(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Bytes))
                using (var writer = new StreamWriter(stream, Bytes) { NewLine = "\r\n", AutoFlush = true })
                {
                    writer.WriteLine("220 127.0.0.1 SMTP stand-in ready");
                    string from = null;
                    var recipients = new List<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var space = line.IndexOf(' ');
                        var verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                        var argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                        switch (verb)
                        {
                            case "EHLO":
                                from = null;
                                recipients.Clear();
                                writer.WriteLine("250-127.0.0.1 Hello " + argument);
                                // Only 8BITMIME is advertised. A real SMTP server that takes AUTH
                                // lists it among its EHLO extensions, but this stub advertises
                                // neither AUTH nor STARTTLS and still answers AUTH below.
                                writer.WriteLine("250-8BITMIME");
                                writer.WriteLine("250 OK");
                                break;
                            case "HELO":
                                from = null;
                                recipients.Clear();
                                writer.WriteLine("250 127.0.0.1 Hello " + argument);
                                break;
                            case "MAIL":
                                if (!argument.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase))
                                {
                                    writer.WriteLine("501 Syntax: MAIL FROM:<address>");
                                    break;
                                }
                                from = Address(argument.Substring(5));
                                recipients.Clear();
                                writer.WriteLine("250 OK");
                                break;
                            case "RCPT":
                                if (from == null)
                                {
                                    writer.WriteLine("503 MAIL first");
                                }
                                else if (!argument.StartsWith("TO:", StringComparison.OrdinalIgnoreCase) || Address(argument.Substring(3)).Length == 0)
                                {
                                    writer.WriteLine("501 Syntax: RCPT TO:<address>");
                                }
                                else
                                {
                                    recipients.Add(Address(argument.Substring(3)));
                                    writer.WriteLine("250 OK");
                                }
                                break;
                            case "DATA":
                                if (recipients.Count == 0)
                                {
                                    writer.WriteLine("503 RCPT first");
                                    break;
                                }
                                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                                var message = ReadData(reader);
                                if (message == null) return;
                                var name = Keep(from, recipients, message);
                                from = null;
                                recipients.Clear();
                                writer.WriteLine("250 OK queued as " + name);
                                break;
                            case "RSET":
                                from = null;
                                recipients.Clear();
                                writer.WriteLine("250 OK");
                                break;
                            case "NOOP":
                                writer.WriteLine("250 OK");
                                break;
                            case "AUTH":
                                Authenticate(argument, reader, writer);
                                break;
                            case "QUIT":
                                writer.WriteLine("221 Bye");
                                return;
                            default:
                                writer.WriteLine("502 Command not implemented");
                                break;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Accepts any user: PLAIN with or without the initial response, and LOGIN.
        /// </summary>
        private static void Authenticate(string argument, StreamReader reader, StreamWriter writer)
        {
            var parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            if (mechanism == "PLAIN")
            {
                if (parts.Length < 2)
                {
                    writer.WriteLine("334 ");
                    reader.ReadLine();
                }
                writer.WriteLine("235 Authentication successful");
            }
            else if (mechanism == "LOGIN")
            {
                if (parts.Length < 2)
                {
                    writer.WriteLine("334 VXNlcm5hbWU6");
                    reader.ReadLine();
                }
                writer.WriteLine("334 UGFzc3dvcmQ6");
                reader.ReadLine();
                writer.WriteLine("235 Authentication successful");
            }
            else
            {
                writer.WriteLine("504 Unrecognized authentication type");
            }
        }

        private static string Address(string text)
        {
            var value = text.Trim();
            var end = value.IndexOf('>');
            if (value.StartsWith("<") && end > 0) value = value.Substring(1, end - 1);
            else if (value.IndexOf(' ') > 0) value = value.Substring(0, value.IndexOf(' '));
            return value.Trim();
        }

        /// <summary>
        /// Reads up to the line holding a single dot, undoing the dot-stuffing; null if the
        /// connection closes first.
        /// </summary>
        private static string ReadData(StreamReader reader)
        {
            var message = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line == ".") return message.ToString();
                message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
            }
            return null;
        }

        /// <summary>
        /// Writes the message under a temporary name first, so a reader never sees half a file.
        /// </summary>
        private string Keep(string from, List<string> recipients, string message)
        {
            var name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref count).ToString("D4");
            var text = new StringBuilder();
            text.Append("X-Envelope-From: <").Append(from).Append(">\r\n");
            foreach (var recipient in recipients)
            {
                text.Append("X-Envelope-To: <").Append(recipient).Append(">\r\n");
            }
            text.Append(message);

            var path = Path.Combine(folder, name + ".eml");
            File.WriteAllBytes(path + ".part", Bytes.GetBytes(text.ToString()));
            File.Move(path + ".part", path);
            return name;
        }

        public void Dispose()
        {
            var current = listener;
            listener = null;
            if (current != null) current.Stop();
        }
    }
}
