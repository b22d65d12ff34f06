/*
 * Drives the five financing registers end to end over HTTP and also checks the ris PostgreSQL
 * tables directly through Dapper where the answers do not show enough. Every test makes its own
 * lots with Unique names and NewUserId numbers, so a text or number filter finds only what that
 * test created. A lot is created by posting to api/{register}Lot, closed with FinishModification
 * through Finish, and reopened with StartModification before a version's parts can change.
 * Lifecycle runs that whole two-version path for one register, and the facts then check the lists
 * built on its result. Answers go through Ok for the body or Error for the domain error name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Dapper;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// The competition, complex, financed organisation, financed person and financing organisation
    /// registers: lots, their versions, one single and one collection part each, and the
    /// lists around them.
    /// </summary>
    public class FinancingRegistersTests
    {
        /// <summary>
        /// Used only by Query, which reads rows that the API answers do not expose, such as the
        /// stored full Uic or the not-for-commit flag.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";

        /// <summary>
        /// Shared by all tests. System.Random is not safe for concurrent use, so NewUserId draws
        /// from it only under a lock on this instance.
        /// </summary>
        private static readonly Random Random = new Random();

        [Fact]
        public void FinancingOrganisationIsRegisteredAndChanged()
        {
            var client = Editor();
            var name = Unique("Fund");
            // The Func arguments get the EntityId of the copied part, so edit bodies carry the
            // right Id. First-version bodies are built with 0, because the part is new there.
            var ids = Lifecycle(client, "FinancingOrganization", new { Name = name, NameAlt = name, Uic = "121000001" },
                "FinancingOrganizationOther", id => new { Id = id, CreationAct = "Act 1" }, id => new { Id = id, CreationAct = "Act 2" },
                "FinancingOrganizationManager", id => new { Id = id, Name = "Director", Position = "Head" }, id => new { Id = id, Name = "Director 2", Position = "Head" });

            // Follows the second commit's part row to its entity and expects the edited act. This
            // shows the edit was stored against the second version and not against the first.
            Assert.Equal("Act 2", Query<string>("select o.creationact from financingorganizationotherpart p join financingorganizationother o on o.id = p.entityid where p.id = @second", new { ids.second }));
            Assert.Contains(Ok(client.GetAsync($"api/FinancingOrganizationCommitNomenclature?textFilter={name}")), c => (int)c["LotId"] == ids.lotId);
            // A fresh fund has no competitions or programmes, so both lists for its commit id are
            // empty.
            Assert.Empty(Ok(client.GetAsync($"api/FinancingOrganizationCompetition/{ids.second}")));
            Assert.Empty(Ok(client.GetAsync($"api/FinancingOrganizationProgram/{ids.second}")));
            // Filters by lot number with empty id lists. Only the second commit may come back, not
            // the first version of the same lot.
            var found = Ok(client.PostAsync("api/FinancingOrganizationCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = ids.number, ProgramCommitIds = new int[0], CompetitionCommitIds = new int[0] })));
            Assert.Equal(new[] { ids.second }, found["list"].Select(c => (int)c["Id"]));
        }

        [Fact]
        public void CompetitionIsRegisteredUnderItsFundAndChanged()
        {
            var client = Editor();
            // A competition cannot be created without a fund lot (see the creation rules test), so
            // a finished fund is made first.
            var fundLot = NewFund(client, Unique("Fund"));
            var name = Unique("Competition");
            var ids = Lifecycle(client, "Competition", new { Name = name, NameAlt = name, FinancingOrganizationLotId = fundLot },
                "CompetitionApplication", id => new { Id = id }, id => new { Id = id },
                "CompetitionPerson", id => new { Id = id, Name = "Contact", Email = "a@b.bg" }, id => new { Id = id, Name = "Contact 2", Email = "a@b.bg" });

            Assert.Contains(Ok(client.GetAsync($"api/CompetitionCommitNomenclature?textFilter={name}")), c => (int)c["LotId"] == ids.lotId);
            // The nomenclature looked up by commit id embeds the basic section, which carries the
            // name given at creation.
            Assert.Equal(name, (string)Ok(client.GetAsync($"api/CompetitionCommitNomenclature/{ids.second}"))["CompetitionBasicPart"]["Entity"]["Name"]);
            // The fund list takes a commit id, not a lot id. The fund has only one finished
            // commit, and Lifecycle's check shows that the latest finished commit has state 3, so
            // this finds exactly one row.
            var fundCommit = Query<int>("select id from financingorganizationcommit where lotid = @fundLot and state = 3", new { fundLot });
            Assert.Contains(Ok(client.GetAsync($"api/FinancingOrganizationCompetition/{fundCommit}")), c => (int)c["LotId"] == ids.lotId);
            Assert.Contains(Ok(client.GetAsync("api/Competition/Nomenclature/CompetitionLot")), c => (string)c["Name"] == name);
            Assert.Equal(ids.second, (int)Ok(client.GetAsync($"api/CompetitionCommit/{ids.second}"))["Id"]);
            var found = Ok(client.PostAsync("api/CompetitionCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = ids.number })));
            // Each register names its filtered list differently: "items" here, and "list",
            // "Complexes", "data" and "commits" elsewhere.
            Assert.Equal(new[] { ids.second }, found["items"].Select(c => (int)c["Id"]));
        }

        [Fact]
        public void ComplexIsRegisteredAndChanged()
        {
            var client = Editor();
            var name = Unique("Complex");
            var fundLot = NewFund(client, Unique("Fund"));
            // The collection part links to the fund. Both bodies use the same fund lot, so the
            // edit changes only the Id.
            var ids = Lifecycle(client, "Complex", new { Name = name, NameAlt = name },
                "ComplexCorrespondence", id => new { Id = id, Address = "Street 1" }, id => new { Id = id, Address = "Street 2" },
                "ComplexOrganization", id => new { Id = id, FinancingOrganizationLotId = fundLot }, id => new { Id = id, FinancingOrganizationLotId = fundLot });

            // Looked up by lot id, the nomenclature returns the latest finished commit, which is
            // the second one.
            Assert.Equal(ids.second, (int)Ok(client.GetAsync($"api/ComplexCommitNomenclature/{ids.lotId}"))["Id"]);
            Assert.Equal(new[] { ids.second }, Ok(client.GetAsync($"api/ComplexCommitNomenclature?textFilter={name}")).Select(c => (int)c["Id"]));
            var found = Ok(client.PostAsync("api/ComplexCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = ids.number })));
            Assert.Equal(new[] { ids.second }, found["Complexes"].Select(c => (int)c["Id"]));

            // The public search lists the actual commit, also while a modification is open, and
            // no erased complex.
            Ok(client.PostAsync($"api/ComplexLot/{ids.lotId}/StartModification", null));
            // With a new version open, the search still returns the second commit and not the open
            // draft.
            Assert.Equal(new[] { ids.second }, Ok(client.GetAsync($"api/ComplexCommitNomenclature?textFilter={name}")).Select(c => (int)c["Id"]));
            // A second complex is created, finished and erased with a reason, so that its lot
            // number should find nothing in the public search.
            var erased = Create(client, "Complex", Unique("Complex"));
            Finish(client, "Complex", (int)erased["LotId"]);
            Ok(client.PostAsync("api/ComplexLot/EraseModification", Json(new { LotId = (int)erased["LotId"], Reason = "closed" })));
            // Pairs each lot number with the ids the anonymous public search must return: the kept
            // lot lists its second commit, and the erased lot lists none.
            foreach (var (number, listed) in new[] { (ids.number, new[] { ids.second }), ((int)erased["Lot"]["Number"], new int[0]) })
                Assert.Equal(listed, Ok(TestServer.Anonymous().PostAsync("api/Public/Search/Complex", Json(new { LotNumber = number, Limit = 10 })))["Result"].Select(c => (int)c["Id"]));
        }

        [Fact]
        public void FinancedOrganisationIsRegisteredAndChanged()
        {
            var client = Editor();
            var name = Unique("Company");
            // The financing entry's decimal MainFinancingSize is edited from 1000 to 2000 in the
            // second version.
            var ids = Lifecycle(client, "FinancedOrganization", new { Name = name, NameAlt = name, Uic = "131000001" },
                "FinancedOrganizationOther", id => new { Id = id, CreationAct = "Act 1" }, id => new { Id = id, CreationAct = "Act 2" },
                "FinancedOrganizationFinancing", id => new { Id = id, Name = "Grant", MainFinancingSize = 1000m }, id => new { Id = id, Name = "Grant", MainFinancingSize = 2000m });

            Assert.Contains(Ok(client.GetAsync($"api/FinancedOrganizationCommitNomenclature?textFilter={name}")), c => (int)c["LotId"] == ids.lotId);
            Assert.Equal(ids.second, (int)Ok(client.GetAsync($"api/FinancedOrganizationCommitNomenclature/{ids.lotId}"))["Id"]);
            var found = Ok(client.PostAsync("api/FinancedOrganizationCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = ids.number })));
            Assert.Equal(new[] { ids.second }, found["data"].Select(c => (int)c["Id"]));
            // As with complexes, opening a new version must not change what the nomenclature
            // returns.
            Ok(client.PostAsync($"api/FinancedOrganizationLot/{ids.lotId}/StartModification", null));
            Assert.Equal(new[] { ids.second }, Ok(client.GetAsync($"api/FinancedOrganizationCommitNomenclature?textFilter={name}")).Select(c => (int)c["Id"]));
        }

        [Fact]
        public void FinancedPersonIsRegisteredAndChanged()
        {
            var client = Editor();
            var name = Unique("Person");
            // NewUserId gives at least seven digits, so the masking in the filtered answer always
            // has something to hide. For example, "1234567" comes back as "123456*".
            var uic = NewUserId().ToString();
            var ids = Lifecycle(client, "FinancedPerson", new { Name = name, NameAlt = name, Uic = uic },
                "FinancedPersonOther", id => new { Id = id, Experience = "10 years" }, id => new { Id = id, Experience = "11 years" },
                "FinancedPersonFinancing", id => new { Id = id, Name = "Grant", MainFinancingSize = 1000m }, id => new { Id = id, Name = "Grant", MainFinancingSize = 2000m });

            Assert.Contains(Ok(client.GetAsync($"api/FinancedPersonCommitNomenclature?textFilter={name}")), c => (int)c["LotId"] == ids.lotId);
            Assert.Equal(ids.second, (int)Ok(client.GetAsync($"api/FinancedPersonCommitNomenclature/{ids.lotId}"))["Id"]);
            Assert.Equal(name, (string)Ok(client.GetAsync($"api/FinancedPersonCommit/{ids.second}"))["FinancedPersonBasicPart"]["Entity"]["Name"]);
            var found = Ok(client.PostAsync("api/FinancedPersonCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = ids.number })));
            // A tuple puts the commit id and the masked Uic into one assert. The mask keeps the
            // first six characters and turns the rest into stars.
            Assert.Equal((ids.second, uic.Substring(0, 6) + new string('*', uic.Length - 6)), ((int)found["commits"][0]["Id"], (string)found["commits"][0]["FinancedPersonBasicPart"]["Entity"]["Uic"]));
            Ok(client.PostAsync($"api/FinancedPersonLot/{ids.lotId}/StartModification", null));
            Assert.Equal(new[] { ids.second }, Ok(client.GetAsync($"api/FinancedPersonCommitNomenclature?textFilter={name}")).Select(c => (int)c["Id"]));
        }

        [Fact]
        public void NestedListOfASectionIsCopiedIntoTheNextVersionAndFiltered()
        {
            var client = Editor();
            var name = Unique("Competition");
            // Create gives the competition its own finished fund.
            var created = Create(client, "Competition", name);
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            var status = $"api/CompetitionCommit/CompetitionStatus";
            // The first version gets status type 1 with one approval date in its nested list.
            Ok(client.PostAsync($"{status}/{first}", Json(new { CompetitionStatusType = 1, CompetitionStatusApprovalDates = new[] { new { Number = "1/2020", Date = "2020-01-10" } } })));
            Finish(client, "Competition", lotId);

            var second = (int)Ok(client.PostAsync($"api/CompetitionLot/{lotId}/StartModification", null))["Id"];
            // Opening the status section of the second version returns a copy whose Entity already
            // holds the first version's approval dates.
            var copy = Ok(client.PostAsync($"{status}/{second}/StartModification", null))["Entity"];
            // The whole copy, with type 3 and a second date appended, is sent back with PUT, so
            // the nested list is replaced as one.
            copy["CompetitionStatusType"] = 3;
            ((JArray)copy["CompetitionStatusApprovalDates"]).Add(JObject.FromObject(new { Number = "2/2021", Date = "2021-01-10" }));
            Ok(client.PutAsync($"{status}/{second}", Json(copy)));
            Finish(client, "Competition", lotId);

            // Sorted before comparing, so the assert does not depend on the order the list comes
            // back in.
            Assert.Equal(new[] { "1/2020", "2/2021" }, Ok(client.GetAsync($"{status}/{second}"))["Entity"]["CompetitionStatusApprovalDates"].Select(d => (string)d["Number"]).OrderBy(n => n));
            // The first version still has only its own date, so the nested list was copied and not
            // shared.
            Assert.Equal(new[] { "1/2020" }, Ok(client.GetAsync($"{status}/{first}"))["Entity"]["CompetitionStatusApprovalDates"].Select(d => (string)d["Number"]));
            var number = (int)created["Lot"]["Number"];
            // The status filter looks only at the current version: type 3 matches, and type 1,
            // which only the first version had, matches nothing.
            Assert.Single(Ok(client.PostAsync("api/CompetitionCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = number, CompetitionStatusType = 3 })))["items"]);
            Assert.Empty(Ok(client.PostAsync("api/CompetitionCommit/Actual/Filtered", Json(new { Limit = 10, LotNumber = number, CompetitionStatusType = 1 })))["items"]);
        }

        [Fact]
        public void ListsAroundAFundShowItsCompetitionsProgrammesAndLinks()
        {
            var client = Editor();
            var fundName = Unique("Fund");
            // Posted directly rather than through NewFund because the commit id and lot number are
            // needed as well.
            var fund = Ok(client.PostAsync("api/FinancingOrganizationLot", Json(new { Name = fundName, NameAlt = fundName })));
            int fundLot = (int)fund["LotId"], fundCommit = (int)fund["Id"], fundNumber = (int)fund["Lot"]["Number"];
            Finish(client, "FinancingOrganization", fundLot);
            var name = Unique("Competition");
            var competition = Ok(client.PostAsync("api/CompetitionLot", Json(new { Name = name, NameAlt = name, FinancingOrganizationLotId = fundLot })));
            Finish(client, "Competition", (int)competition["LotId"]);
            // The programme is never finished, yet it must still appear in the fund's programme
            // list below.
            var programme = Ok(client.PostAsync("api/ProgramLot", Json(new { Name = name, NameAlt = name, FinancingOrganizationLotId = fundLot })));

            // The filter by fund lot returns the competition's name with a fixed suffix appended
            // by the server.
            Assert.Equal(new[] { name + " (Актуално състояние)" }, Ok(client.GetAsync($"api/CompetitionCommitNomenclature?organizationLotId={fundLot}&limit=5")).Select(c => (string)c["CompetitionBasicPart"]["Entity"]["Name"]));
            // MultiSelect searches by lot number and wraps its items in "Result".
            var byNumber = Ok(client.GetAsync($"api/CompetitionCommitNomenclature/MultiSelect?textFilter={(int)competition["Lot"]["Number"]}&limit=100"));
            Assert.Contains(byNumber["Result"], c => (int)c["Id"] == (int)competition["Id"]);
            // The competition's basic section embeds the fund's commit, and through it the fund's
            // name.
            Assert.Equal(fundName, (string)Ok(client.GetAsync($"api/CompetitionCommit/CompetitionBasic/{(int)competition["Id"]}"))["Entity"]["FinancingOrganizationCommit"]["FinancingOrganizationBasicPart"]["Entity"]["Name"]);

            Assert.Contains(Ok(client.GetAsync($"api/FinancingOrganizationCommitNomenclature?textFilter={fundNumber}")), c => (int)c["LotId"] == fundLot);
            Assert.Equal(new[] { fundLot }, Ok(client.GetAsync($"api/FinancingOrganizationCommitNomenclature/MultiSelect?textFilter={fundNumber}"))["Result"].Select(c => (int)c["LotId"]));
            Assert.Equal(fundCommit, (int)Ok(client.GetAsync($"api/FinancingOrganizationCommitNomenclature/{fundLot}"))["Id"]);
            Assert.Equal(new[] { (int)programme["Id"] }, Ok(client.GetAsync($"api/FinancingOrganizationProgram/{fundCommit}")).Select(c => (int)c["Id"]));
            // A fresh emsUser with edit but without read permission is refused both lists with the
            // general permission error.
            foreach (var list in new[] { "FinancingOrganizationProgram", "FinancingOrganizationCompetition" })
                Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", NewUserId(), "registerRnd#edit").GetAsync($"api/{list}/{fundCommit}").Result));
            // Filtering funds by a competition commit id finds the fund that the competition
            // belongs to.
            var found = Ok(client.PostAsync("api/FinancingOrganizationCommit/Actual/Filtered", Json(new { Limit = 10, ProgramCommitIds = new int[0], CompetitionCommitIds = new[] { (int)competition["Id"] } })));
            Assert.Equal(new[] { fundCommit }, found["list"].Select(c => (int)c["Id"]));
        }

        [Fact]
        public void CreationRulesAndRestoringAnErasedCompetitionUnderAGroupModification()
        {
            var client = Editor();
            // A competition without FinancingOrganizationLotId is refused.
            Assert.Equal("Organization_CannotCreateLotWithoutOrganization", Error(client.PostAsync("api/CompetitionLot", Json(new { Name = "No fund" })).Result));
            var uic = NewUserId().ToString();
            Ok(client.PostAsync("api/FinancedPersonLot", Json(new { Name = Unique("Person"), Uic = uic })));
            // The duplicate is found even when the same Uic is sent with surrounding spaces.
            Assert.Equal("Person_UicExists", Error(client.PostAsync("api/FinancedPersonLot", Json(new { Name = Unique("Person"), Uic = " " + uic + " " })).Result));

            var fundLot = NewFund(client, Unique("Fund"));
            var representative = TestServer.As("rasUser", NewUserId(), "registerRnd#read", "registerRnd#edit");
            // A rasUser with both register permissions still cannot create a competition under the
            // fund. The representative test shows that such users reach only lots linked to them.
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.PostAsync("api/CompetitionLot", Json(new { Name = "Mine", FinancingOrganizationLotId = fundLot })).Result));

            var name = Unique("Competition");
            var lotId = (int)Ok(client.PostAsync("api/CompetitionLot", Json(new { Name = name, FinancingOrganizationLotId = fundLot })))["LotId"];
            Finish(client, "Competition", lotId);
            // This erase is sent without a Reason field.
            Ok(client.PostAsync("api/CompetitionLot/EraseModification", Json(new { LotId = lotId })));
            var groupModificationId = (int)Ok(client.PostAsync("api/GroupModification", Json(new { LotId = lotId, Type = "Competition" })))["Id"];
            // The erased lot is restored inside a group modification created for it.
            var restoring = Ok(client.PostAsync($"api/CompetitionLot/{lotId}/StartModificationRevertErase?groupModificationId={groupModificationId}", null));
            // The restoring commit has state 8, belongs to the group modification and brings back
            // the name from before the erase.
            Assert.Equal((8, groupModificationId, name), ((int)restoring["State"], (int)restoring["GroupModificationId"], (string)restoring["CompetitionBasicPart"]["Entity"]["Name"]));
            // Commits are listed newest first: the restoring commit, the erase, and the first
            // finished version.
            Assert.Equal(new[] { 8, 6, 5 }, Ok(client.GetAsync($"api/CompetitionLot/{lotId}/Commits")).Select(c => (int)c["State"]));
        }

        [Fact]
        public void EverySectionIsStoredAndReadBackWithItsLinks()
        {
            var client = Editor();
            var fundName = Unique("Fund");
            var fundLot = NewFund(client, fundName);
            // Each tuple gives a register, a section path, its body and a field that must not be
            // null when read back. For fund links the checked field is the linked commit built
            // from FinancingOrganizationLotId.
            var sections = new (string register, string part, object body, string check)[]
            {
                ("Competition", "CompetitionAssistance", new { TotalBudget = 500m, CompetitionAssistanceDistributions = new[] { new { Year = 2024, Budget = 500m } } }, "TotalBudget"),
                ("Competition", "CompetitionStatus", new { TerminationReason = "none" }, "TerminationReason"),
                ("Complex", "ComplexOrganization", new { FinancingOrganizationLotId = fundLot }, "FinancingOrganizationCommit"),
                ("FinancedOrganization", "FinancedOrganizationCorrespondence", new { Address = "Street 1" }, "Address"),
                ("FinancedOrganization", "FinancedOrganizationManager", new { Name = "Director" }, "Name"),
                ("FinancedPerson", "FinancedPersonCorrespondence", new { Address = "Street 1" }, "Address"),
                ("FinancingOrganization", "FinancingOrganizationCorrespondence", new { Address = "Street 1" }, "Address"),
                ("FinancingOrganization", "FinancingOrganizationOtherContestant", new { Contestant = "Partner", FinancingOrganizationLotId = fundLot }, "FinancingOrganizationCommit"),
            };
            // Grouped by register, so each register gets one lot that holds all of its sections.
            foreach (var register in sections.GroupBy(s => s.register))
            {
                var created = Create(client, register.Key, Unique(register.Key));
                int lotId = (int)created["LotId"], commitId = (int)created["Id"];
                foreach (var section in register)
                {
                    Ok(client.PostAsync($"api/{register.Key}Commit/{section.part}/{commitId}", Json(section.body)));
                    var stored = Ok(client.GetAsync($"api/{register.Key}Commit/{section.part}/{commitId}"));
                    // Collection sections come back as an array and single ones as an object, so
                    // the first entry of an array is checked.
                    var entity = (stored is JArray ? stored[0] : stored)["Entity"][section.check];
                    Assert.True(entity.Type != JTokenType.Null, register.Key + " " + section.part);
                }
                // The flag is changed with a GET that answers 204, and the next line checks the
                // stored column.
                Assert.Equal(HttpStatusCode.NoContent, client.GetAsync($"api/{register.Key}Commit/{commitId}/ChangeNotForCommitFlag?flag=true").Result.StatusCode);
                // The table name is built from the register key. PostgreSQL folds unquoted names
                // to lower case, so "FinancedPersoncommit" resolves to financedpersoncommit.
                Assert.True(Query<bool>($"select groupmodificationnotforcommit from {register.Key}commit where id = @commitId", new { commitId }));
                Ok(client.PostAsync($"api/{register.Key}Lot/FinishModification", Json(new { LotId = lotId, Reason = "founded" })));
                // For funds, the case link details are a fixed prefix followed by the Reason given
                // when finishing.
                if (register.Key == "FinancingOrganization")
                    Assert.Equal("Причина за заявлението: founded", (string)Ok(client.PostAsync("api/FinancingOrganizationCommit/CaseLinkData", Json(new[] { commitId })))[0]["Details"]);
            }
        }

        [Fact]
        public void RepresentativeSeesOnlyTheLotsLinkedToIt()
        {
            var admin = Editor();
            var name = Unique("Person");
            var linked = Create(admin, "FinancedPerson", name);
            // The second name starts with the first, so a name filter would list both lots unless
            // access were narrowed by the link.
            var other = Create(admin, "FinancedPerson", name + " other");
            Finish(admin, "FinancedPerson", (int)linked["LotId"]);
            Finish(admin, "FinancedPerson", (int)other["LotId"]);
            var userId = NewUserId();
            // Only the first lot is linked to the representative's user id.
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = (int)linked["LotId"], LotType = "FinancedPerson" })));

            var representative = TestServer.As("rasUser", userId, "registerRnd#read");
            Assert.Equal(new[] { (int)linked["LotId"] }, Ok(representative.GetAsync($"api/FinancedPersonCommitNomenclature?textFilter={name}")).Select(c => (int)c["LotId"]));
            Assert.Equal(new[] { (int)linked["Id"] }, Ok(representative.PostAsync("api/FinancedPersonCommit/Actual/Filtered", Json(new { Limit = 10, FinancedPersonName = name })))["commits"].Select(c => (int)c["Id"]));
            // The unlinked lot's commit is refused even by id, not only left out of lists.
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.GetAsync($"api/FinancedPersonCommit/{(int)other["Id"]}").Result));
        }

        [Fact]
        public void PersonIdentifierStaysHiddenKeptAndUniqueWhenTheBasicSectionChanges()
        {
            var client = Editor();
            var name = Unique("Person");
            var uic = NewUserId().ToString();
            var otherUic = NewUserId().ToString();
            // Another person already holds otherUic, so changing to it must raise the uniqueness
            // error.
            Ok(client.PostAsync("api/FinancedPersonLot", Json(new { Name = Unique("Person"), Uic = otherUic })));
            var created = Ok(client.PostAsync("api/FinancedPersonLot", Json(new { Name = name, Uic = uic })));
            int lotId = (int)created["LotId"];
            Finish(client, "FinancedPerson", lotId);

            var second = (int)Ok(client.PostAsync($"api/FinancedPersonLot/{lotId}/StartModification", null))["Id"];
            var basic = $"api/FinancedPersonCommit/FinancedPersonBasic/{second}";
            var entity = (JObject)Ok(client.PostAsync(basic + "/StartModification", null))["Entity"];
            // The copy opened for editing carries the masked Uic, not the stored one.
            Assert.Equal(uic.Substring(0, 6) + new string('*', uic.Length - 6), (string)entity["Uic"]);
            entity["Uic"] = otherUic;
            Assert.Equal("Person_UicExists", Error(client.PutAsync(basic, Json(entity)).Result));
            // Six digits and four stars are sent back whatever the real length, for example
            // "123456****" for a ten-digit Uic. The next query shows that the stored Uic is kept.
            entity["Uic"] = uic.Substring(0, 6) + "****";
            entity["Name"] = name + " renamed";
            Ok(client.PutAsync(basic, Json(entity)));
            // Dapper maps the two columns by position into the value tuple.
            Assert.Equal((uic, name + " renamed"), Query<(string, string)>("select uic, name from financedpersonbasic where id = @id", new { id = (int)entity["Id"] }));
            Finish(client, "FinancedPerson", lotId);

            var history = Ok(client.GetAsync(basic + "/History"));
            // The history is newest first, giving each commit's number with the name it had then.
            Assert.Equal(new[] { (2, name + " renamed"), (1, name) }, history.Select(h => ((int)h["commit"]["Number"], (string)h["part"]["Entity"]["Name"])));
            Assert.All(history, h => Assert.EndsWith("*", (string)h["part"]["Entity"]["Uic"]));

            var third = (int)Ok(client.PostAsync($"api/FinancedPersonLot/{lotId}/StartModification", null))["Id"];
            Ok(client.PostAsync($"api/FinancedPersonCommit/FinancedPersonBasic/{third}/StartModification", null));
            // Cancelling the basic section in a third version returns its part, and the row under
            // its EntityId must still hold the full Uic.
            var undone = Ok(client.PostAsync($"api/FinancedPersonCommit/FinancedPersonBasic/{third}/CancelModification", null));
            Assert.Equal(uic, Query<string>("select uic from financedpersonbasic where id = @id", new { id = (int)undone["EntityId"] }));
        }

        /// <summary>
        /// Each register is paired with a collection part whose table is counted after the draft
        /// lot is deleted.
        /// </summary>
        public static readonly TheoryData<string, string> Registers = new TheoryData<string, string>
        {
            { "FinancingOrganization", "FinancingOrganizationManager" }, { "Competition", "CompetitionPerson" }, { "Complex", "ComplexOrganization" },
            { "FinancedOrganization", "FinancedOrganizationFinancing" }, { "FinancedPerson", "FinancedPersonFinancing" },
        };

        public static readonly TheoryData<string> RegisterNames = new TheoryData<string> { "FinancingOrganization", "Competition", "Complex", "FinancedOrganization", "FinancedPerson" };

        [Theory, MemberData(nameof(Registers))]
        public void LotIsErasedRestoredAndDeletedWhileDraft(string register, string collection)
        {
            var client = Editor();
            var lotId = (int)Create(client, register, Unique(register))["LotId"];
            Finish(client, register, lotId);
            // Erasing returns a new commit with state 6 and number 2. Reverting the erase returns
            // state 3 and number 3.
            Assert.Equal((6, 2), State(Ok(client.PostAsync($"api/{register}Lot/EraseModification", Json(new { LotId = lotId, Reason = "closed" })))));
            Assert.Equal((3, 3), State(Ok(client.PostAsync($"api/{register}Lot/RevertEraseModification", Json(new { LotId = lotId, Reason = "reopened" })))));
            // Newest first. Each later commit leaves the earlier ones at state 5; before the
            // erase, the first commit was listed as (3, 1).
            Assert.Equal(new[] { (3, 3), (5, 2), (5, 1) }, Ok(client.GetAsync($"api/{register}Lot/{lotId}/Commits")).Select(State));

            var draft = Create(client, register, Unique(register));
            int draftLot = (int)draft["LotId"];
            // A collection entry is added to the draft, so the delete must also remove the
            // collection table's row.
            var entry = (int)Ok(client.PostAsync($"api/{register}Commit/{collection}/{(int)draft["Id"]}", Json(new { Name = "Entry" })))["EntityId"];
            Assert.Equal(HttpStatusCode.NoContent, client.DeleteAsync($"api/{register}Lot/{draftLot}").Result.StatusCode);
            // Four counts must add up to 0 after the delete: the lot, its commits, the basic row
            // looked up by the draft commit's id, and the collection entry.
            Assert.Equal(0, Query<int>($@"select (select count(*) from {register}lot where id = @draftLot) + (select count(*) from {register}commit where lotid = @draftLot)
                + (select count(*) from {register}basic where id = @basic) + (select count(*) from {collection} where id = @entry)", new { draftLot, basic = (int)draft["Id"], entry }));
        }

        [Theory, MemberData(nameof(RegisterNames))]
        public void ErasingUnderAGroupModificationIsNotEnteredAloneAndIsCancelled(string register)
        {
            var client = Editor();
            var lotId = (int)Create(client, register, Unique(register))["LotId"];
            Finish(client, register, lotId);
            var groupModificationId = (int)Ok(client.PostAsync("api/GroupModification", Json(new { LotId = lotId, Type = register })))["Id"];
            // Erasing inside the group modification returns state 7, tied to that group
            // modification.
            var erasing = Ok(client.PostAsync($"api/{register}Lot/{lotId}/StartModificationErase/{groupModificationId}", null));
            Assert.Equal((7, groupModificationId), ((int)erasing["State"], (int)erasing["GroupModificationId"]));
            // The lot cannot be finished alone while its commit belongs to a group modification.
            Assert.Equal("Lot_CommitIsUnderGroupModification", Error(client.PostAsync($"api/{register}Lot/FinishModification", Json(new { LotId = lotId })).Result));
            Ok(client.PostAsync($"api/{register}Lot/{lotId}/CancelModification", null));
            // Cancelling removes the erase commit and leaves only the first finished version.
            Assert.Equal(new[] { (3, 1) }, Ok(client.GetAsync($"api/{register}Lot/{lotId}/Commits")).Select(State));
        }

        [Theory, MemberData(nameof(RegisterNames))]
        public void BasicSectionChangeIsUndoneAndNeverErased(string register)
        {
            var client = Editor();
            var name = Unique(register);
            var lotId = (int)Create(client, register, name)["LotId"];
            Finish(client, register, lotId);
            var second = (int)Ok(client.PostAsync($"api/{register}Lot/{lotId}/StartModification", null))["Id"];
            var basic = $"api/{register}Commit/{register}Basic/{second}";
            // The basic section of an open version refuses Erase.
            Assert.Equal("Part_CannotBeErased", Error(client.PostAsync(basic + "/Erase", null).Result));

            var copy = Ok(client.PostAsync(basic + "/StartModification", null));
            var body = JObject.FromObject(copy["Entity"]);
            body["Name"] = "Other name";
            Ok(client.PutAsync(basic, Json(body)));
            var undone = Ok(client.PostAsync(basic + "/CancelModification", null));
            // After cancelling, the section has state 4 and the name it had before the edit.
            Assert.Equal((4, name), ((int)undone["State"], (string)undone["Entity"]["Name"]));
            // The copy made by StartModification is removed from the basic table, so its EntityId
            // counts 0 rows.
            Assert.Equal(0, Query<int>($"select count(*) from {register}basic where id = @id", new { id = (int)copy["EntityId"] }));
        }

        /// <summary>
        /// Creates a lot, adds a single and a collection part, finishes; starts a second version,
        /// changes both parts and finishes again; checks the history and the list of versions.
        /// </summary>
        private static (int lotId, int first, int second, int number) Lifecycle(HttpClient client, string register, object basic,
            string single, Func<int, object> singleBody, Func<int, object> singleEdit,
            string collection, Func<int, object> entryBody, Func<int, object> entryEdit)
        {
            var created = Ok(client.PostAsync($"api/{register}Lot", Json(basic)));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // Parts of the first version are posted to the commit id with bodies built from Id 0.
            Ok(client.PostAsync($"api/{register}Commit/{single}/{first}", Json(singleBody(0))));
            Ok(client.PostAsync($"api/{register}Commit/{collection}/{first}", Json(entryBody(0))));
            Finish(client, register, lotId);

            var second = (int)Ok(client.PostAsync($"api/{register}Lot/{lotId}/StartModification", null))["Id"];
            // A single part is opened for editing by commit id. The answer's EntityId is the copy
            // that the edit body must name.
            var part = Ok(client.PostAsync($"api/{register}Commit/{single}/{second}/StartModification", null));
            Ok(client.PutAsync($"api/{register}Commit/{single}/{second}", Json(singleEdit((int)part["EntityId"]))));
            // The second version's collection already lists the one entry copied from the first,
            // and its Id is used below.
            var entryId = (int)Ok(client.GetAsync($"api/{register}Commit/{collection}/{second}"))[0]["Id"];
            // Collection entries are opened and changed by entry id, not by commit id.
            var entry = Ok(client.PostAsync($"api/{register}Commit/{collection}/{entryId}/StartModification", null));
            Ok(client.PutAsync($"api/{register}Commit/{collection}/{entryId}", Json(entryEdit((int)entry["EntityId"]))));
            Finish(client, register, lotId);

            // Each part's history is newest first, one item for each version.
            Assert.Equal(new[] { 2, 1 }, Ok(client.GetAsync($"api/{register}Commit/{single}/{second}/History")).Select(h => (int)h["commit"]["Number"]));
            Assert.Equal(new[] { 2, 1 }, Ok(client.GetAsync($"api/{register}Commit/{collection}/{entryId}/History")).Select(h => (int)h["commit"]["Number"]));
            // Returns the lot number too, because the filtered lists search by it.
            Assert.Equal(new[] { (3, 2), (5, 1) }, Ok(client.GetAsync($"api/{register}Lot/{lotId}/Commits")).Select(c => ((int)c["State"], (int)c["Number"])));
            return (lotId, first, second, (int)created["Lot"]["Number"]);
        }

        private static JToken Create(HttpClient client, string register, string name)
        {
            // Only competitions need a fund. Every register gets a random Uic, so uniqueness
            // checks on persons and organisations do not clash between tests.
            var fund = register == "Competition" ? NewFund(client, Unique("Fund")) : (int?)null;
            return Ok(client.PostAsync($"api/{register}Lot", Json(new { Name = name, NameAlt = name, Uic = NewUserId().ToString(), FinancingOrganizationLotId = fund })));
        }

        /// <summary>
        /// Orders a commit as (State, Number) to match the tuples the asserts expect; it is also
        /// used as a method group in Select.
        /// </summary>
        private static (int, int) State(JToken commit) => ((int)commit["State"], (int)commit["Number"]);

        private static int NewFund(HttpClient client, string name)
        {
            var lotId = (int)Ok(client.PostAsync("api/FinancingOrganizationLot", Json(new { Name = name, NameAlt = name })))["LotId"];
            Finish(client, "FinancingOrganization", lotId);
            return lotId;
        }

        /// <summary>
        /// Each call uses a fresh emsUser id with both register permissions.
        /// </summary>
        private static HttpClient Editor() => TestServer.As("emsUser", NewUserId(), "registerRnd#read", "registerRnd#edit");

        private static void Finish(HttpClient client, string register, int lotId) =>
            Ok(client.PostAsync($"api/{register}Lot/FinishModification", Json(new { LotId = lotId })));

        private static HttpContent Json(object value) => TestServer.Json(value);

        /// <summary>
        /// Ten hex characters of a Guid make names unlikely to repeat across runs, which keeps text
        /// filters narrow.
        /// </summary>
        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static int NewUserId()
        {
            // Draws from 1000000 to int.MaxValue - 1, which gives seven to ten digits.
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        private static T Query<T>(string sql, object args = null)
        {
            // Opens a new connection for each query. QuerySingleOrDefault gives default when no
            // row comes back and throws when there is more than one.
            using (var connection = new NpgsqlConnection(Ris))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        /// <summary>The answer's body; the status and body are shown when it is no success.</summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(HttpResponseMessage response)
        {
            // The body is read before the assert, so a failing status shows it in the message.
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            // Takes the name of the first error in the answer's errorMessages list.
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }
    }
}
