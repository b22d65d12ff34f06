/*
 * These tests drive the running back end over HTTP through TestServer clients to check who may
 * reach what. They cover requests with no ticket, with a tampered ticket, or with a hand-built
 * ticket sealed with the same key. They also cover tickets of several user types and permission
 * sets, and lot links that let public users reach organisations. Each test creates its own lots
 * through the admin client and links users with random ids to them, so it needs no data from other
 * tests. Ok turns any failure into an assertion carrying the status and body. Error asserts a 400
 * and returns the first domain error name.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using LanriZa.Infrastructure.Configuration;
using Microsoft.Owin.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// Sign-in and access checks: bearer tickets, [Authorize], UserContext, PermissionVerificator.
    /// </summary>
    public class AccessTests
    {
        /// <summary>
        /// Every test in the class shares this instance, and Random is not thread-safe, so
        /// NewUserId locks it.
        /// </summary>
        private static readonly Random Random = new Random();

        private static int NewUserId()
        {
            // Ids run from one million to int.MaxValue - 1. That makes it unlikely that a new user
            // matches one the seed data or another test has already linked to a lot.
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        /// <summary>
        /// Creates a lot through the admin client, under a name made unique by a GUID, and returns
        /// its LotId. With parentLotId the new lot becomes a sub-organisation of that lot, which
        /// PublicUserIsCheckedAgainstItsLotsAndTheirSubOrganisations relies on.
        /// </summary>
        private static int CreateOrganization(int? parentLotId = null)
        {
            var name = "Access " + Guid.NewGuid().ToString("N");
            return (int)TestServer.Admin()
                .PostAsync("api/OrganizationLot", TestServer.Json(new { Name = name, NameAlt = name, OrganizationLotId = parentLotId }))
                .Result.Read()["LotId"];
        }

        private static void Link(int userId, int lotId)
        {
            // Public users in these tests reach a lot through such a link, made by the admin
            // client.
            Ok(TestServer.Admin().PostAsync("api/LotUser/link", TestServer.Json(new { UserId = userId, LotId = lotId, LotType = 1 })).Result);
        }

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            // The status is asserted before the body is parsed, so any other answer fails with its
            // status and body rather than with a JSON error.
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }

        /// <summary>Asserts success; the body is shown otherwise.</summary>
        private static void Ok(HttpResponseMessage response)
        {
            // Content is read through ?., so an answer without a body still gives a readable
            // failure message.
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {response.Content?.ReadAsStringAsync().Result}");
        }

        [Fact]
        public void AuthorizedRouteAnswers401WithoutTicketAndChecksTheTicketsPermission()
        {
            // The new lot has a commit, so an allowed request lists an entry whose LotId is this
            // lot.
            var lotId = CreateOrganization();
            var route = $"api/OrganizationLot/{lotId}/Commits";

            Assert.Equal(HttpStatusCode.Unauthorized, TestServer.Anonymous().GetAsync(route).Result.StatusCode);
            Assert.Equal(lotId, (int)TestServer.As("emsUser", 5, "registerRnd#read").GetAsync(route).Result.Read()[0]["LotId"]);
            // registerRnd#edit alone is refused with the general-permissions error, so reading
            // commits asks for the read permission itself.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", 5, "registerRnd#edit").GetAsync(route).Result));
        }

        [Fact]
        public void TamperedOrForeignTicketsAreRefusedAndTheQueryTokenIsTaken()
        {
            const string route = "api/permissionVerificator/organizationLots";
            var key = ConfigurationProvider.Configuration.AuthenticationKey;
            // A genuine ticket for user 5, issued with the key the back end reads from its
            // configuration.
            var valid = new SignIn.SignInService(key).Issue(5, "emsUser", new[] { "registerRnd#read" });
            // Replaces the last two characters with a pair that always differs from them. A ticket
            // ending in AA gets BB; any other ticket gets AA.
            var tampered = valid.Substring(0, valid.Length - 2) + (valid.EndsWith("AA") ? "BB" : "AA");

            // The foreign ticket is sealed with the same key through OWIN's TicketDataFormat, but
            // it is built by hand. It holds a name claim, an admin role from another issuer and
            // the properties a genuine ticket would carry, and it must still be answered with 401.
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, "5", ClaimValueTypes.String, ClaimsIdentity.DefaultIssuer),
                new Claim(ClaimTypes.Role, "admin", ClaimValueTypes.String, "another portal")
            }, "Bearer");
            var properties = new AuthenticationProperties();
            properties.Dictionary["userId"] = "5";
            properties.Dictionary["permissions"] = "[\"registerRnd#read\"]";
            properties.Dictionary["userType"] = "emsUser";
            var foreign = new TicketDataFormat(key).Protect(new AuthenticationTicket(identity, properties));

            // Uses a fresh anonymous client with the header ticket and, when query is given, also
            // an access_token in the query string.
            HttpResponseMessage Get(string header, string query = null)
            {
                var client = TestServer.Anonymous();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", header);
                return client.GetAsync(query == null ? route : route + "?access_token=" + query).Result;
            }

            Assert.Equal(HttpStatusCode.Unauthorized, Get(tampered).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Get(foreign).StatusCode);
            // A valid access_token in the query is taken even though the header carries a tampered
            // ticket.
            Ok(Get(tampered, valid));
        }

        [Fact]
        public void PublicUserIsCheckedAgainstItsLotsAndTheirSubOrganisations()
        {
            // own has sub as its child; other is unrelated. Only own is linked to the user.
            var own = CreateOrganization();
            var sub = CreateOrganization(own);
            var other = CreateOrganization();
            var userId = NewUserId();
            Link(userId, own);
            var user = TestServer.As("rasUser", userId);

            Ok(user.GetAsync($"api/OrganizationLot/{own}/Commits").Result);
            // Access to own reaches its sub-organisation, although the user is not linked to sub.
            Ok(user.GetAsync($"api/OrganizationLot/{sub}/Commits").Result);
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(user.GetAsync($"api/OrganizationLot/{other}/Commits").Result));

            // The verificator passes when at least one of the lots is held: {other, own} succeeds,
            // while {other} alone gives the individual-permissions error.
            Ok(user.PostAsync("api/permissionVerificator", TestServer.Json(new { LotIds = new[] { other, own } })).Result);
            Assert.Equal("Permissions_NotEnoughIndividualPermissions",
                Error(user.PostAsync("api/permissionVerificator", TestServer.Json(new { LotIds = new[] { other } })).Result));
            // organizationLots lists only the directly linked lot, not its sub-organisation.
            Assert.Equal(new[] { own }, user.GetAsync("api/permissionVerificator/organizationLots").Result.Read().Values<int>());
        }

        [Fact]
        public void UserTypeDecidesHowTheTicketIsChecked()
        {
            var own = CreateOrganization();
            var other = CreateOrganization();
            var userId = NewUserId();
            Link(userId, own);

            // A representative is public: its lots count, not its permissions.
            Ok(TestServer.As("rndUser", userId).GetAsync($"api/OrganizationLot/{own}/Commits").Result);
            // An official of the RAS is internal: its permissions count, not its lots.
            Ok(TestServer.As("rasOfficialUser", userId, "registerRnd#read").GetAsync($"api/OrganizationLot/{other}/Commits").Result);
            // Any other type holds nothing, except on the permission verificator's own routes.
            var speciality = TestServer.As("rndSpecialityUser", userId, "registerRnd#read");
            // rndSpecialityUser holds registerRnd#read and is still refused on commits, yet it
            // gets its linked lot from the verificator.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(speciality.GetAsync($"api/OrganizationLot/{own}/Commits").Result));
            Assert.Equal(new[] { own }, speciality.GetAsync("api/permissionVerificator/organizationLots").Result.Read().Values<int>());
        }

        [Fact]
        public void OnlyTheAuthorOfADraftGroupModificationChangesItsCommit()
        {
            var lotId = CreateOrganization();
            // The lot's first modification is finished before a group modification is opened on
            // it.
            TestServer.Admin().PostAsync("api/OrganizationLot/FinishModification", TestServer.Json(new { LotId = lotId })).Result.Read();
            // Both users are linked to the lot, so the refusals below come from who authored the
            // draft, not from access to the lot.
            int authorId = NewUserId(), otherId = NewUserId();
            Link(authorId, lotId);
            Link(otherId, lotId);
            var author = TestServer.As("rasUser", authorId);
            var other = TestServer.As("rasUser", otherId);

            var groupId = (int)author.PostAsync("api/GroupModification", TestServer.Json(new { Type = 1, LotId = lotId })).Result.Read()["Id"];
            // Starting a modification inside the group gives the commit that equipment parts are
            // added to.
            var commitId = (int)author.PostAsync($"api/OrganizationLot/{lotId}/StartModification?groupModificationId={groupId}", TestServer.Json(new { })).Result.Read()["Id"];
            // Builds a new body each time, since the same equipment is sent four times.
            HttpContent Equipment() => TestServer.Json(new { Name = "Microscope", Year = 2020 });

            // Another linked user may neither add a part to the author's draft commit nor edit a
            // part already in it.
            Assert.Equal("GroupModification_UnderModificationByAnotherUser",
                Error(other.PostAsync($"api/OrganizationCommit/Equipment/{commitId}", Equipment()).Result));
            var partId = (int)author.PostAsync($"api/OrganizationCommit/Equipment/{commitId}", Equipment()).Result.Read()["Id"];
            Assert.Equal("GroupModification_UnderModificationByAnotherUser",
                Error(other.PutAsync($"api/OrganizationCommit/Equipment/{partId}", Equipment()).Result));

            // Declaring the group modification ends its draft state. After that, even the author
            // cannot edit the part.
            author.GetAsync($"api/GroupModification/declareModification/{groupId}").Result.EnsureSuccessStatusCode();
            Assert.Equal("GroupModification_UnderModificationNotInDraftState",
                Error(author.PutAsync($"api/OrganizationCommit/Equipment/{partId}", Equipment()).Result));
        }
    }
}
