using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using LanriZa.Infrastructure.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignIn;

// The tests share one database, one set of stand-in servers and libgdiplus: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanriZa.Tests
{
    /// <summary>
    /// The program's own configuration, built once through Program and called in memory.
    /// </summary>
    public static class TestServer
    {
        private static readonly Lazy<HttpServer> Server = new Lazy<HttpServer>(
            () => new HttpServer(Program.CreateHttpConfiguration(Program.BuildContainer())));

        private static Servers.StandInServers standIns;

        /// <summary>The program's Web API server, for a listener of the test's own.</summary>
        public static HttpServer Handler => Server.Value;

        /// <summary>Starts the outside servers' stand-ins once for the test run.</summary>
        public static Servers.StandInServers StandIns()
        {
            lock (Server)
            {
                if (standIns == null)
                    standIns = Servers.StandInServers.Start(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration.json"));
                return standIns;
            }
        }

        public static HttpClient Anonymous() =>
            new HttpClient(new LocalRequests { InnerHandler = Server.Value }, false) { BaseAddress = new Uri("http://localhost/") };

        /// <summary>Marks requests as local, as the listener does for this machine, so errors carry their details.</summary>
        private class LocalRequests : DelegatingHandler
        {
            protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                request.Properties["MS_IsLocal"] = new Lazy<bool>(() => true);
                return base.SendAsync(request, cancellationToken);
            }
        }

        public static HttpClient As(string userType, int userId, params string[] permissions)
        {
            var client = Anonymous();
            var token = new SignInService(ConfigurationProvider.Configuration.AuthenticationKey)
                .Issue(userId, userType, permissions);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        /// <summary>An internal user (the EMS user type) holding every register permission.</summary>
        public static HttpClient Admin() =>
            As("emsUser", 1, "system#access", "registerRnd#access", "registerRnd#read", "registerRnd#edit");

        public static HttpContent Json(object value) =>
            new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        public static JToken Read(this HttpResponseMessage response)
        {
            var text = response.Content?.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new Exception($"{(int)response.StatusCode}: {text}");
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }
    }
}
