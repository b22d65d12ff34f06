using System;
using System.Linq;
using System.Net.Http;
using Dapper;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;
using Xunit.Abstractions;

namespace LanriZa.Tests
{
    public class OrganizationTests
    {
        private readonly ITestOutputHelper output;

        public OrganizationTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        [Fact]
        public void Explore()
        {
            var config = Program.CreateHttpConfiguration(Program.BuildContainer());
            config.IncludeErrorDetailPolicy = System.Web.Http.IncludeErrorDetailPolicy.Always;
            var admin = new HttpClient(new System.Web.Http.HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
            admin.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                new SignIn.SignInService(LanriZa.Infrastructure.Configuration.ConfigurationProvider.Configuration.AuthenticationKey).Issue(1, "rndUser", new[] { "system#access", "registerRnd#access", "registerRnd#read", "registerRnd#edit" }));
            var name = "Institute " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var r = admin.PostAsync("api/OrganizationLot", TestServer.Json(new { Name = name, NameAlt = name + " alt", Uic = "123", IsActive = true })).Result;
            output.WriteLine(r.Content.ReadAsStringAsync().Result);
            var commit = r.Read();
            int commitId = (int)commit["Id"], lotId = (int)commit["LotId"];

            void Show(string what, HttpResponseMessage m) => output.WriteLine(what + " " + (int)m.StatusCode + " " + m.Content.ReadAsStringAsync().Result);

            Show("basic get", admin.GetAsync($"api/OrganizationCommit/OrganizationBasic/{commitId}").Result);
            Show("basic put", admin.PutAsync($"api/OrganizationCommit/OrganizationBasic/{commitId}", TestServer.Json(new { Name = name + "x", NameAlt = "a", IsActive = true })).Result);
            Show("corr post", admin.PostAsync($"api/OrganizationCommit/OrganizationCorrespondence/{commitId}", TestServer.Json(new { Address = "Street 1", Email = "a@b.c" })).Result);
            Show("equip post", admin.PostAsync($"api/OrganizationCommit/Equipment/{commitId}", TestServer.Json(new { Name = "Microscope", Year = 2020 })).Result);
            Show("commits", admin.GetAsync($"api/OrganizationLot/{lotId}/Commits").Result);
            Show("finish", admin.PostAsync("api/OrganizationLot/FinishModification", TestServer.Json(new { LotId = lotId })).Result);
            Show("start", admin.PostAsync($"api/OrganizationLot/{lotId}/StartModification", TestServer.Json(new { })).Result);
            Show("commits", admin.GetAsync($"api/OrganizationLot/{lotId}/Commits").Result);
        }
    }
}
