using System;
using System.Diagnostics;
using Xunit;
using Xunit.Abstractions;
namespace LanriZa.Tests
{
    public class OrgScratch
    {
        private readonly ITestOutputHelper output;
        public OrgScratch(ITestOutputHelper output) { this.output = output; }
        class Log : System.Data.Entity.Infrastructure.Interception.IDbCommandInterceptor
        {
            static readonly Stopwatch W = Stopwatch.StartNew();
            void Write(System.Data.Common.DbCommand c, string what) => System.IO.File.AppendAllText("/tmp/org-sql.log", W.ElapsedMilliseconds + " " + what + " " + c.CommandText.Replace("\n", " ") + "\n");
            public void NonQueryExecuting(System.Data.Common.DbCommand c, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<int> x) => Write(c, "NQ>");
            public void NonQueryExecuted(System.Data.Common.DbCommand c, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<int> x) => Write(c, "NQ<");
            public void ReaderExecuting(System.Data.Common.DbCommand c, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<System.Data.Common.DbDataReader> x) => Write(c, "R>");
            public void ReaderExecuted(System.Data.Common.DbCommand c, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<System.Data.Common.DbDataReader> x) => Write(c, "R<");
            public void ScalarExecuting(System.Data.Common.DbCommand c, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<object> x) => Write(c, "S>");
            public void ScalarExecuted(System.Data.Common.DbCommand c, System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext<object> x) => Write(c, "S<");
        }
        [Fact]
        public void Timing()
        {
            System.Data.Entity.Infrastructure.Interception.DbInterception.Add(new Log());
            var client = TestServer.As("emsUser", 5, "registerRnd#read", "registerRnd#edit");
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < 1; i++)
            {
                sw.Restart();
                var c = client.PostAsync("api/OrganizationLot", TestServer.Json(new { Name = "T" + Guid.NewGuid(), NameAlt = "T", IsActive = true })).Result.Read();
                output.WriteLine("create " + sw.ElapsedMilliseconds); sw.Restart();
                client.PostAsync("api/OrganizationLot/FinishModification", TestServer.Json(new { LotId = (int)c["LotId"] })).Result.Read();
                output.WriteLine("finish " + sw.ElapsedMilliseconds); sw.Restart();
                client.PostAsync($"api/OrganizationLot/{(int)c["LotId"]}/StartModification", null).Result.Read();
                output.WriteLine("start " + sw.ElapsedMilliseconds); sw.Restart();
                client.PostAsync($"api/OrganizationLot/{(int)c["LotId"]}/CancelModification", null).Result.Read();
                output.WriteLine("cancel " + sw.ElapsedMilliseconds); sw.Restart();
                var d = client.PostAsync("api/OrganizationLot", TestServer.Json(new { Name = "T" + Guid.NewGuid(), NameAlt = "T", IsActive = true })).Result.Read();
                sw.Restart();
                var r = client.DeleteAsync($"api/OrganizationLot/{(int)d["LotId"]}").Result;
                output.WriteLine("delete " + sw.ElapsedMilliseconds + " " + r.StatusCode);
            }
        }
    }
}
