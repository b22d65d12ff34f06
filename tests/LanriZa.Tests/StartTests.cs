/*
 * Runs end-to-end tests against the ris and ras Postgres databases, either through TestServer's
 * clients or through a real HttpListenerHost on a free loopback port. Each test drives the API and
 * then reads the ris database directly to check what the server wrote. Listen, Send, Commits and
 * LastEntry are helpers: Listen starts a host, Send writes raw HTTP over TCP and reads until
 * close, Commits counts a lot's commits, and LastEntry reads the newest action log row.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dapper;
using LanriZa.Infrastructure.Hosting;
using Npgsql;
using Xunit;

namespace LanriZa.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Tests read this database directly to check what the server stored.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";

        [Fact]
        public void DiagnosticsAnswersThroughTheProgramsConfiguration()
        {
            // .Result blocks until the response arrives.
            var response = TestServer.Anonymous().GetAsync("api/Diagnostics/Test").Result;
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }

        /// <summary>
        /// LinkScientists links each scientist lot to the RAS register's person with the same personal
        /// number, and leaves a lot without a match unlinked.
        /// </summary>
        [Fact]
        public void DiagnosticsLinksScientistsToRasPersonsByPersonalNumber()
        {
            var admin = TestServer.Admin();
            // Two random ten-digit personal numbers; "D10" left-pads, so 123456789 becomes
            // "0123456789".
            var uics = new[] { 1, 2 }.Select(_ => new Random().Next(100000000, int.MaxValue).ToString("D10")).ToArray();
            var lots = uics.Select(uic => (int)admin.PostAsync("api/ScientistLot", TestServer.Json(new { Uic = uic, Name = "Linked " + uic, IsActive = true })).Result.Read()["LotId"]).ToArray();
            // Only the first number gets a register person (also used as its last name), so the
            // second lot must stay unlinked.
            var person = RasRegister.Person("Linked", uics[0], uics[0]);

            Assert.Equal(HttpStatusCode.NoContent, TestServer.Anonymous().GetAsync("api/Diagnostics/LinkScientists").Result.StatusCode);
            // The expected array follows the order of lots: the first lot holds the person's lot
            // id, the second null.
            using (var connection = new NpgsqlConnection(Ris))
                Assert.Equal(new int?[] { person, null }, lots.Select(id => connection.ExecuteScalar<int?>("select registerdissertationspersonid from scientistlot where id = @id", new { id })));
        }

        /// <summary>
        /// A POST without a body or Content-Length is answered 411 by the listener and never run;
        /// with Content-Length: 0 it runs.
        /// </summary>
        [Fact]
        public void ListenerDoesNotRunARequestItAnsweredLengthRequired()
        {
            var admin = TestServer.Admin();
            var created = admin.PostAsync("api/ScientistLot", TestServer.Json(new { Uic = "9900000001", Name = "Listener " + Guid.NewGuid().ToString("N"), IsActive = true })).Result.Read();
            var lotId = (int)created["LotId"];
            // Finishing the modification leaves the lot with exactly one commit, so a second
            // commit can only come from a StartModification that actually ran.
            admin.PostAsync("api/ScientistLot/FinishModification", TestServer.Json(new { LotId = lotId })).Result.Read();
            // The headers stop short of the blank line so each Send can add its own ending.
            // Connection: close makes the server close the socket, which lets ReadToEnd return.
            var request = $"POST /api/ScientistLot/{lotId}/StartModification HTTP/1.1\r\nHost: 127.0.0.1\r\n"
                + $"Authorization: Bearer {admin.DefaultRequestHeaders.Authorization.Parameter}\r\nConnection: close\r\n";

            using (var host = Listen(out var port))
            {
                Assert.StartsWith("HTTP/1.1 411", Send(port, request + "\r\n"));
                // Gives a request that was wrongly run time to write its commit before the count
                // is read.
                Thread.Sleep(1000);
                Assert.Equal(1, Commits(lotId));

                // Same request, now with Content-Length: 0 and the closing blank line.
                Assert.StartsWith("HTTP/1.1 200", Send(port, request + "Content-Length: 0\r\n\r\n"));
                Assert.Equal(2, Commits(lotId));
            }
        }

        /// <summary>
        /// The action log holds each request's client address (X-Forwarded-For first), path and method.
        /// </summary>
        [Fact]
        public void ActionLogHoldsTheRequestsAddressPathAndMethod()
        {
            using (var host = Listen(out var port))
            using (var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") })
            {
                // Borrows the admin bearer token so the request passes authorization on the real
                // listener.
                client.DefaultRequestHeaders.Authorization = TestServer.Admin().DefaultRequestHeaders.Authorization;
                var title = "Logged " + Guid.NewGuid().ToString("N");
                client.PostAsync("api/news", TestServer.Json(new { Title = title })).Result.Read();
                // Without X-Forwarded-For the logged address is the connection's own loopback
                // address.
                Assert.Equal(("127.0.0.1", "/api/news", "POST"), LastEntry("News:Post:%"));

                // A random id makes the log note unique to this request. The response is disposed
                // unchecked, because only the log row matters.
                var caseId = new Random().Next(1000000, int.MaxValue);
                var get = new HttpRequestMessage(HttpMethod.Get, $"api/ApplicationDetails/{caseId}");
                // This header's value should be logged instead of the connection address.
                get.Headers.Add("X-Forwarded-For", "10.20.30.40");
                client.SendAsync(get).Result.Dispose();
                Assert.Equal(("10.20.30.40", $"/api/ApplicationDetails/{caseId}", "GET"), LastEntry($"ApplicationDetails:Get:% {caseId}"));
            }
        }

        private static HttpListenerHost Listen(out int port)
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so HttpListenerHost
            // can bind the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Uses the same TestServer.Handler pipeline as the in-process clients.
            var host = new HttpListenerHost($"http://127.0.0.1:{port}/", TestServer.Handler);
            host.Start();
            return host;
        }

        private static string Send(int port, string request)
        {
            using (var tcp = new TcpClient("127.0.0.1", port))
            {
                var stream = tcp.GetStream();
                var bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // Reads until the server closes the connection, relying on the request's
                // Connection: close.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static int Commits(int lotId)
        {
            using (var connection = new NpgsqlConnection(Ris))
                return connection.ExecuteScalar<int>("select count(*) from scientistcommit where lotid = @lotId", new { lotId });
        }

        /// <summary>
        /// The LIKE pattern picks rows by note, and ordering by id descending keeps the newest.
        /// QuerySingle throws if no row matches.
        /// </summary>
        private static (string, string, string) LastEntry(string note)
        {
            using (var connection = new NpgsqlConnection(Ris))
                return connection.QuerySingle<(string, string, string)>(
                    "select ip, url, verb from actionworkflow where note like @note order by id desc limit 1", new { note });
        }
    }
}
