using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace LanriZa.Tests
{
    public class AccessTests
    {
        private readonly ITestOutputHelper output;

        public AccessTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        [Fact]
        public void Explore()
        {
            var created = TestServer.Admin().PostAsync("api/OrganizationLot", TestServer.Json(new { Name = "Access test" })).Result;
            var text = created.Content.ReadAsStringAsync().Result;
            output.WriteLine((int)created.StatusCode + " " + text);
            var lotId = (int)JToken.Parse(text)["LotId"];

            foreach (var client in new[] { TestServer.Anonymous(), TestServer.As("rndUser", 2, "registerRnd#read"), TestServer.As("rndUser", 2), TestServer.As("rasUser", 777) })
            {
                var r = client.GetAsync($"api/OrganizationLot/{lotId}/Commits").Result;
                output.WriteLine((int)r.StatusCode + " " + r.Content.ReadAsStringAsync().Result);
            }
            var link = TestServer.Admin().PostAsync("api/LotUser/link", TestServer.Json(new { UserId = 777, LotId = lotId, LotType = 1 })).Result;
            output.WriteLine("link " + (int)link.StatusCode + " " + link.Content.ReadAsStringAsync().Result);
            var r2 = TestServer.As("rasUser", 777).GetAsync($"api/OrganizationLot/{lotId}/Commits").Result;
            output.WriteLine((int)r2.StatusCode + " " + r2.Content.ReadAsStringAsync().Result);
            var r3 = TestServer.As("rasUser", 777).GetAsync($"api/permissionVerificator/organizationLots").Result;
            output.WriteLine((int)r3.StatusCode + " " + r3.Content.ReadAsStringAsync().Result);
            var r4 = TestServer.As("rasUser", 777).PostAsync($"api/permissionVerificator", TestServer.Json(new { LotIds = new[] { lotId } })).Result;
            output.WriteLine((int)r4.StatusCode + " " + r4.Content.ReadAsStringAsync().Result);
            var r5 = TestServer.As("rasUser", 777).GetAsync($"api/permissionVerificator/getPermittedUsers/1/{lotId}").Result;
            output.WriteLine((int)r5.StatusCode + " " + r5.Content.ReadAsStringAsync().Result);
            var r6 = TestServer.As("rasUser", 777).GetAsync($"api/permissionVerificator/organizationLotWithParent").Result;
            output.WriteLine((int)r6.StatusCode + " " + r6.Content.ReadAsStringAsync().Result);
        }
    }
}
