/*
 * These tests check that Entity Framework, through RisDbContext, and the SQL behind the public
 * lookup routes work on PostgreSQL. They cover inserts that return keys, edits that persist, paged
 * queries, a commit's aggregate includes with nested collections, and lookups of a finished lot by
 * number and by name. Organisations are first created through the admin API so that the queries
 * find known rows.
 */
using System;
using System.Data.Entity;
using System.Linq;
using LanriZa.OrganizationModule;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// The SQL shapes the jobs use, on PostgreSQL: through RisDbContext and through the given Dapper SQL.
    /// </summary>
    public class DatabaseTests
    {
        private static int CreateOrganization(string name)
        {
            // Uic is "1" followed by the clock ticks modulo 100000000; for example, ticks ending
            // in 00001234 give "11234".
            var commit = TestServer.Admin()
                .PostAsync("api/OrganizationLot", TestServer.Json(new { Name = name, NameAlt = name, Uic = "1" + DateTime.Now.Ticks % 100000000 }))
                .Result.Read();
            return (int)commit["LotId"];
        }

        [Fact]
        public void ContextInsertsReturnKeysUpdatesPagesAndIncludesNestedCollections()
        {
            var name = "Shape " + Guid.NewGuid().ToString("N");
            var lotId = CreateOrganization(name);
            // Two contexts are used, so the second reads the stored rows rather than entities the
            // first one still tracks.
            using (var context = new RisDbContext())
            {
                var country = new Country { Name = name, IsActive = true };
                context.Countries.Add(country);
                context.SaveChanges();
                // SaveChanges writes the generated key back to the entity.
                Assert.True(country.Id > 0);

                country.Name = name + " edited";
                // The entity is still tracked, so this SaveChanges issues an update of its name.
                context.SaveChanges();
            }
            using (var context = new RisDbContext())
            {
                Assert.Equal(name + " edited", context.Countries.Single(c => c.Name.StartsWith(name)).Name);

                // Entity Framework needs the OrderBy before Skip. Skip(0).Take(1) checks that a
                // paged query runs.
                var page = context.Countries.OrderBy(c => c.Id).Skip(0).Take(1).ToList();
                Assert.Single(page);

                // The new commit only serves to get the includes query. A new organisation has no
                // speciality parts, so that collection loads empty rather than null.
                var commit = new OrganizationCommit().GetAggregateRootIncludes(context).Single(c => c.LotId == lotId);
                Assert.Equal(name, commit.OrganizationBasicPart.Entity.Name);
                Assert.NotNull(commit.OrganizationAdditionalPart.Entity.OrganizationResearchAreas);
                Assert.Empty(commit.OrganizationSpecialityParts);
            }
        }

        [Fact]
        public void GivenSqlFindsAnActualOrganizationByItsLotNumber()
        {
            var name = "Public " + Guid.NewGuid().ToString("N");
            var lotId = CreateOrganization(name);
            // The lot's modification is finished first, and the public lookup below is then
            // expected to find the lot.
            TestServer.Admin().PostAsync("api/OrganizationLot/FinishModification", TestServer.Json(new { LotId = lotId })).Result.Read();
            int number;
            using (var context = new RisDbContext())
                number = context.OrganizationLots.Single(l => l.Id == lotId).Number;

            var found = TestServer.Anonymous().GetAsync($"api/Public/OrganizationNomenclature/LotNumber?textFilter={number}&limit=50").Result.Read();
            // Other lots may also match the number filter, so only this lot's presence, with its
            // name, is asserted.
            Assert.Contains(found, lot => (int)lot["LotId"] == lotId && (string)lot["Name"] == name);

            var page = TestServer.Anonymous().GetAsync($"api/Public/OrganizationNomenclature/MultiSelect?textFilter={name}").Result.Read();
            // The GUID in the name makes this lot the only match.
            Assert.Equal(1, (int)page["TotalCount"]);
        }
    }
}
