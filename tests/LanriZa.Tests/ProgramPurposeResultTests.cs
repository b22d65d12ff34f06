/*
 * Exercises the programme, purpose and result registers through the in-process test server. POST
 * api/{register}Lot creates a lot with its first commit (the Id in the answer) and a basic part,
 * and sections are posted against that commit id. FinishModification closes the lot, and
 * StartModification opens a second commit. Each part of that second commit must be opened with its
 * own StartModification before a PUT, and the lot is finished again. Checks then read histories,
 * commit states, nomenclatures, filtered lists and sometimes database rows. Refusals arrive as 400
 * answers, which Error reduces to the first domain error name.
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
    /// The programme, purpose and result registers: lots, their versions and
    /// parts, and the lists around them.
    /// </summary>
    public class ProgramPurposeResultTests
    {
        /// <summary>
        /// Connection string of the register database; Query always uses it.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";

        /// <summary>
        /// Shared by all tests of the class; NewUserId locks on it when drawing.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Registers a programme with a purpose and two priorities, then changes its name and one
        /// priority in a second commit, and checks history, commit states and each list.
        /// </summary>
        [Fact]
        public void ProgrammeIsRegisteredWithItsPrioritiesAndChanged()
        {
            var client = Editor();
            var name = Unique("Programme");
            // A programme needs a funding organisation lot as its owner, so one is created first.
            var financingLot = (int)Ok(client.PostAsync("api/FinancingOrganizationLot", Json(new { Name = Unique("Fund"), NameAlt = "Fund" })))["LotId"];

            // The answer carries the lot id, the first commit's Id and the lot number. Sections
            // below are posted against the commit Id, not against the lot id.
            var created = Ok(client.PostAsync("api/ProgramLot", Json(new { FinancingOrganizationLotId = financingLot, Name = name, NameAlt = name + " EN", ProgramType = 2 })));
            int lotId = (int)created["LotId"], first = (int)created["Id"], number = (int)created["Lot"]["Number"];
            // The first commit's basic part is still open, so a PUT works without
            // StartModification. The Id in the body is the part's EntityId.
            Ok(client.PutAsync($"api/ProgramCommit/ProgramBasic/{first}", Json(new { Id = (int)created["ProgramBasicPart"]["EntityId"], FinancingOrganizationLotId = financingLot, Name = name, NameAlt = name + " EN", ProgramType = 2, Budget = 1000m })));
            Ok(client.PostAsync($"api/ProgramCommit/ProgramPurpose/{first}", Json(new { Description = "Aim", DurationDateFrom = "2021-01-01", DurationDateTo = "2027-12-31" })));
            // Priorities are added with P2 before P1; the next commit lists them sorted by code.
            Ok(client.PostAsync($"api/ProgramCommit/ProgramPriority/{first}", Json(new { Code = "P2", Name = "Health" })));
            Ok(client.PostAsync($"api/ProgramCommit/ProgramPriority/{first}", Json(new { Code = "P1", Name = "Energy" })));
            Finish(client, "ProgramLot", lotId);
            // The stored programme lot has the funder as its parent lot.
            Assert.Equal(financingLot, Query<int?>("select parentlotid from programlot where id = @lotId", new { lotId }));

            // StartModification on the lot answers with the new commit, whose Id addresses the
            // parts of the second version.
            var second = (int)Ok(client.PostAsync($"api/ProgramLot/{lotId}/StartModification", null))["Id"];
            // The basic part of the new commit must be opened first. The PUT then carries the
            // EntityId of the open copy, read back from the part.
            Ok(client.PostAsync($"api/ProgramCommit/ProgramBasic/{second}/StartModification", null));
            var basic = Ok(client.GetAsync($"api/ProgramCommit/ProgramBasic/{second}"));
            Ok(client.PutAsync($"api/ProgramCommit/ProgramBasic/{second}", Json(new { Id = (int)basic["EntityId"], FinancingOrganizationLotId = financingLot, Name = name + " renamed", NameAlt = name, ProgramType = 2 })));
            var priorities = Ok(client.GetAsync($"api/ProgramCommit/ProgramPriority/{second}"));
            Assert.Equal(new[] { "P1", "P2" }, priorities.Select(p => (string)p["Entity"]["Code"]));
            // A priority is opened and updated by its part id, whereas the basic part is addressed
            // by the commit id.
            var partId = (int)priorities[0]["Id"];
            var copy = Ok(client.PostAsync($"api/ProgramCommit/ProgramPriority/{partId}/StartModification", null));
            // The PUT carries the EntityId of the copy returned by StartModification, not the
            // priority's old entity.
            Ok(client.PutAsync($"api/ProgramCommit/ProgramPriority/{partId}", Json(new { Id = (int)copy["EntityId"], Code = "P1", Name = "Clean energy" })));
            Finish(client, "ProgramLot", lotId);

            var history = Ok(client.GetAsync($"api/ProgramCommit/ProgramBasic/{second}/History"));
            // History is newest first: commit 2 with the new name, then commit 1 with the
            // original.
            Assert.Equal(new[] { (2, name + " renamed"), (1, name) }, history.Select(h => ((int)h["commit"]["Number"], (string)h["part"]["Entity"]["Name"])));
            // After two finished versions, the commits have states 3 and 5 in that order. The same
            // pair is checked for purposes and results.
            Assert.Equal(new[] { 3, 5 }, Ok(client.GetAsync($"api/ProgramLot/{lotId}/Commits")).Select(c => (int)c["State"]));
            Assert.Equal(number, (int)Ok(client.GetAsync($"api/ProgramCommit/{second}"))["Lot"]["Number"]);

            Assert.Equal(new[] { lotId }, Ok(client.GetAsync($"api/ProgramCommitNomenclature?textFilter={name}")).Select(c => (int)c["LotId"]));
            // MultiSelect also matches the lot number. Other lots may share digits, so limit=1000
            // keeps this lot on the page.
            Assert.Contains(Ok(client.GetAsync($"api/ProgramCommitNomenclature/MultiSelect?textFilter={number}&limit=1000"))["Result"], c => (int)c["LotId"] == lotId);
            // The actual list holds only the second commit, under the key "items".
            Assert.Equal(new[] { second }, Ok(client.PostAsync("api/ProgramCommit/Actual/Filtered", Json(new { ProgramName = name, Limit = 10 })))["items"].Select(c => (int)c["Id"]));
            // The nomenclature shows the renamed P1 and the untouched P2. Names are sorted here,
            // so their order in the answer is not checked.
            Assert.Equal(new[] { "Clean energy", "Health" }, Ok(client.GetAsync($"api/ProgramPriorityPartNomenclature?lotId={lotId}")).Select(p => (string)p["Entity"]["Name"]).OrderBy(n => n));
            // The lot nomenclature pairs the lot number with the latest name.
            Assert.Contains(Ok(client.GetAsync("api/Program/Nomenclature/ProgramLot")), l => (int)l["Number"] == number && (string)l["Name"] == name + " renamed");
            Assert.Equal(new[] { "P1", "P2" }, Ok(client.GetAsync($"api/Program/Nomenclature/ProgramPriority/{number}")).Select(p => (string)p["Code"]).OrderBy(c => c));
        }

        /// <summary>
        /// Registers a purpose with financing, changes its budget and name in a second commit, and
        /// checks history, lookups, filters and the results linked to it.
        /// </summary>
        [Fact]
        public void PurposeIsRegisteredWithItsFinancingAndListsItsResults()
        {
            var client = Editor();
            var name = Unique("Purpose");
            // Purposes and results belong to a scientific organisation lot, which Organization
            // creates and finishes.
            var organizationLot = Organization(client);

            var created = Ok(client.PostAsync("api/PurposeLot", Json(new { OrganizationLotId = organizationLot, Name = name, NameAlt = name + " EN", IsRND = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"], number = (int)created["Lot"]["Number"];
            // The first financing has one budget line, Staff at 300, and one institutional
            // distribution for 2022.
            Ok(client.PostAsync($"api/PurposeCommit/PurposeFinancingInformation/{first}", Json(new { PrimaryBudget = 500m,
                PurposeBudgetDistributions = new[] { new { Name = "Staff", Budget = 300m } }, PurposeInstitutionalDistributions = new[] { new { Year = 2022, Distribution = "all" } } })));
            Finish(client, "PurposeLot", lotId);

            var second = (int)Ok(client.PostAsync($"api/PurposeLot/{lotId}/StartModification", null))["Id"];
            var financing = Ok(client.PostAsync($"api/PurposeCommit/PurposeFinancingInformation/{second}/StartModification", null));
            // The second version's financing sends only the budget distributions, with one line,
            // Equipment at 800.
            Ok(client.PutAsync($"api/PurposeCommit/PurposeFinancingInformation/{second}", Json(new { Id = (int)financing["EntityId"], PrimaryBudget = 800m,
                PurposeBudgetDistributions = new[] { new { Name = "Equipment", Budget = 800m } } })));
            Ok(client.PostAsync($"api/PurposeCommit/PurposeBasic/{second}/StartModification", null));
            var basic = Ok(client.GetAsync($"api/PurposeCommit/PurposeBasic/{second}"));
            // The opened basic part names its organisation through OrganizationCommit, whose LotId
            // is the organisation lot.
            Assert.Equal(organizationLot, (int)basic["Entity"]["OrganizationCommit"]["LotId"]);
            Ok(client.PutAsync($"api/PurposeCommit/PurposeBasic/{second}", Json(new { Id = (int)basic["EntityId"], OrganizationLotId = organizationLot, Name = name + " renamed", IsRND = true })));
            Finish(client, "PurposeLot", lotId);

            var history = Ok(client.GetAsync($"api/PurposeCommit/PurposeFinancingInformation/{second}/History"));
            // Newest first: 800 with Equipment, then 500 with Staff. Single() requires exactly one
            // budget line in each version.
            Assert.Equal(new[] { (800m, "Equipment"), (500m, "Staff") },
                history.Select(h => ((decimal)h["part"]["Entity"]["PrimaryBudget"], (string)h["part"]["Entity"]["PurposeBudgetDistributions"].Single()["Name"])));
            Assert.Equal(new[] { 3, 5 }, Ok(client.GetAsync($"api/PurposeLot/{lotId}/Commits")).Select(c => (int)c["State"]));
            // GetIdsByNumber maps the lot number to the actual commit, which is now the second.
            Assert.Equal(second, (int)Ok(client.GetAsync($"api/PurposeCommit/GetIdsByNumber/{number}"))["CommitId"]);
            Assert.Equal(new[] { second }, Ok(client.PostAsync("api/PurposeCommit/Actual/Filtered", Json(new { PurposeName = name, Limit = 10 })))["Commits"].Select(c => (int)c["Id"]));
            // The name matches, but filtering by a fresh, different organisation leaves no
            // commits.
            Assert.Empty(Ok(client.PostAsync("api/PurposeCommit/Actual/Filtered", Json(new { PurposeName = name, OrganizationLotId = Organization(client), Limit = 10 })))["Commits"]);
            Assert.Equal(new[] { lotId }, Ok(client.GetAsync($"api/PurposeCommitNomenclature?organizationLotId={organizationLot}")).Select(c => (int)c["LotId"]));
            Assert.Equal(second, (int)Ok(client.GetAsync($"api/PurposeCommitNomenclature/{lotId}"))["Id"]);

            // The result names this purpose lot and is left unfinished. PurposeResult, called with
            // the purpose's first commit id, still lists it.
            var result = Ok(client.PostAsync("api/ResultLot", Json(new { OrganizationLotId = organizationLot, PurposeLotId = lotId, Name = Unique("Result"), ResultType = 3, ResultSpecificationType = 2 })));
            Assert.Equal(new[] { (int)result["Id"] }, Ok(client.GetAsync($"api/PurposeResult/{first}")).Select(r => (int)r["Id"]));
        }

        /// <summary>
        /// Registers a result with authors, data and a research area, then changes the authors and
        /// the name, and checks history and lookups.
        /// </summary>
        [Fact]
        public void ResultIsRegisteredWithItsAuthorsAndChanged()
        {
            var client = Editor();
            var name = Unique("Result");
            var organizationLot = Organization(client);
            // min(id) picks an existing research area for the new result.
            var areaId = Query<int>("select min(id) from researcharea");

            var created = Ok(client.PostAsync("api/ResultLot", Json(new { OrganizationLotId = organizationLot, Name = name, NameAlt = name + " EN", ResultType = 1, ResultSpecificationType = 1,
                PublishYear = 2022, ResultResearchAreas = new[] { new { ResearchAreaId = areaId } } })));
            int lotId = (int)created["LotId"], first = (int)created["Id"], number = (int)created["Lot"]["Number"];
            // Author and data sections are added to the open first commit.
            Ok(client.PostAsync($"api/ResultCommit/ResultAuthor/{first}", Json(new { AuthorsCount = 2, AuthorsNames = "Ivanov, Petrov" })));
            Ok(client.PostAsync($"api/ResultCommit/ResultData/{first}", Json(new { Name = "Data", NameAlt = "Data" })));
            Finish(client, "ResultLot", lotId);

            var second = (int)Ok(client.PostAsync($"api/ResultLot/{lotId}/StartModification", null))["Id"];
            var author = Ok(client.PostAsync($"api/ResultCommit/ResultAuthor/{second}/StartModification", null));
            Ok(client.PutAsync($"api/ResultCommit/ResultAuthor/{second}", Json(new { Id = (int)author["EntityId"], AuthorsCount = 3, AuthorsNames = "Ivanov, Petrov, Georgiev" })));
            // Opening the basic part returns the open copy, which still carries the research area
            // given at creation.
            var basic = Ok(client.PostAsync($"api/ResultCommit/ResultBasic/{second}/StartModification", null));
            Assert.Equal(areaId, (int)basic["Entity"]["ResultResearchAreas"].Single()["ResearchAreaId"]);
            Ok(client.PutAsync($"api/ResultCommit/ResultBasic/{second}", Json(new { Id = (int)basic["EntityId"], OrganizationLotId = organizationLot, Name = name + " renamed", ResultType = 1, ResultSpecificationType = 1 })));
            Finish(client, "ResultLot", lotId);

            var history = Ok(client.GetAsync($"api/ResultCommit/ResultAuthor/{second}/History"));
            // Newest first: commit 2 with 3 authors, then commit 1 with 2.
            Assert.Equal(new[] { (2, 3), (1, 2) }, history.Select(h => ((int)h["commit"]["Number"], (int)h["part"]["Entity"]["AuthorsCount"])));
            Assert.Equal(new[] { 3, 5 }, Ok(client.GetAsync($"api/ResultLot/{lotId}/Commits")).Select(c => (int)c["State"]));
            Assert.Equal(lotId, (int)Ok(client.GetAsync($"api/ResultCommit/{second}"))["LotId"]);
            Assert.Equal(second, (int)Ok(client.GetAsync($"api/ResultCommit/GetIdsByNumber/{number}"))["CommitId"]);
            // Result lists keep their items under "data"; the purpose list uses "Commits" and the
            // programme list "items".
            Assert.Equal(new[] { second }, Ok(client.PostAsync("api/ResultCommit/Actual/Filtered", Json(new { ResultName = name, Limit = 10 })))["data"].Select(c => (int)c["Id"]));
            Assert.Equal(new[] { lotId }, Ok(client.GetAsync($"api/ResultCommitNomenclature?organizationLotId={organizationLot}")).Select(c => (int)c["LotId"]));
            // Read directly, the second commit's basic part points at the entity with the new
            // name.
            Assert.Equal(name + " renamed", Query<string>("select b.name from resultbasicpart p join resultbasic b on b.id = p.entityid where p.id = @second", new { second }));
        }

        /// <summary>
        /// A lot posted with only a name and no owner lot is refused by all three registers with
        /// the same error.
        /// </summary>
        [Fact]
        public void LotsAreNotCreatedWithoutTheirOwner()
        {
            var client = Editor();
            foreach (var register in new[] { "Program", "Purpose", "Result" })
                Assert.Equal("Organization_CannotCreateLotWithoutOrganization", Error(client.PostAsync($"api/{register}Lot", Json(new { Name = Unique(register) })).Result));
        }

        /// <summary>
        /// For each register it checks that the basic part can be neither cancelled in the first
        /// commit nor erased later, and that a second open change is refused. It also checks that
        /// cancelling an edited basic part brings back the entered entity and deletes the open
        /// copy.
        /// </summary>
        [Theory]
        [InlineData("Program")]
        [InlineData("Purpose")]
        [InlineData("Result")]
        public void BasicSectionIsNeverErasedAndItsChangeGoesBackToTheEnteredVersion(string register)
        {
            var client = Editor();
            var entity = Basic(client, register);
            var created = Ok(client.PostAsync($"api/{register}Lot", Json(entity)));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            var basicRoute = $"api/{register}Commit/{register}Basic";
            // In the first commit, CancelModification of the basic part is refused with
            // Part_CannotBeDeleted.
            Assert.Equal("Part_CannotBeDeleted", Error(client.PostAsync($"{basicRoute}/{first}/CancelModification", null).Result));
            Finish(client, register + "Lot", lotId);

            var second = (int)Ok(client.PostAsync($"api/{register}Lot/{lotId}/StartModification", null))["Id"];
            // A second StartModification on a lot with an open change is refused.
            Assert.Equal("Lot_CommitAlreadyHasModification", Error(client.PostAsync($"api/{register}Lot/{lotId}/StartModification", null).Result));
            Assert.Equal("Part_CannotBeErased", Error(client.PostAsync($"{basicRoute}/{second}/Erase", null).Result));
            // The EntityId of the open copy becomes the Id of the PUT body, so the JObject used
            // for creation is reused with Id and Name replaced.
            var pending = (int)Ok(client.PostAsync($"{basicRoute}/{second}/StartModification", null))["EntityId"];
            var name = (string)entity["Name"];
            entity["Id"] = pending;
            entity["Name"] = "Other name";
            Ok(client.PutAsync($"{basicRoute}/{second}", Json(entity)));

            var undone = Ok(client.PostAsync($"{basicRoute}/{second}/CancelModification", null));
            // After the cancel, the part is in state 4 and points back at the first commit's basic
            // entity with its original name.
            Assert.Equal((4, (int)created[register + "BasicPart"]["EntityId"], name), ((int)undone["State"], (int)undone["EntityId"], (string)undone["Entity"]["Name"]));
            // The row of the open copy no longer exists.
            Assert.Equal(0, Query<int>($"select count(*) from {register}basic where id = @pending", new { pending }));
            // Exactly one workflow entry is logged for the cancel. Its note starts with the commit
            // type, the part and the action. Table and column names come from the register name,
            // which only the InlineData values set.
            Assert.Equal(1, Query<int>($"select count(*) from actionworkflow where {register}lotid = @lotId and note like '{register}Commit:{register}Basic:CancelModification%'", new { lotId }));
        }

        /// <summary>
        /// For each register it drops an open change, then erases the lot, restores it and deletes
        /// it, checking states, numbers and the rows left.
        /// </summary>
        [Theory]
        [InlineData("Program")]
        [InlineData("Purpose")]
        [InlineData("Result")]
        public void LotChangeIsDroppedAndTheLotIsErasedRestoredAndDeleted(string register)
        {
            var client = Editor();
            var entity = Basic(client, register);
            var lotId = (int)Ok(client.PostAsync($"api/{register}Lot", Json(entity)))["LotId"];
            Finish(client, register + "Lot", lotId);
            Ok(client.PostAsync($"api/{register}Lot/{lotId}/StartModification", null));
            // Dropping the open change answers with the lot's commit in state 3.
            Assert.Equal(3, (int)Ok(client.PostAsync($"api/{register}Lot/{lotId}/CancelModification", null))["State"]);

            // Erasing answers with commit number 2 in state 6 and keeps the basic name. Restoring
            // then answers with number 3 in state 3.
            var erased = Ok(client.PostAsync($"api/{register}Lot/EraseModification", Json(new { LotId = lotId, Reason = "closed" })));
            Assert.Equal((6, 2, (string)entity["Name"]), ((int)erased["State"], (int)erased["Number"], (string)erased[register + "BasicPart"]["Entity"]["Name"]));
            var restored = Ok(client.PostAsync($"api/{register}Lot/RevertEraseModification", Json(new { LotId = lotId, Reason = "reopened" })));
            Assert.Equal((3, 3, (string)entity["Name"]), ((int)restored["State"], (int)restored["Number"], (string)restored[register + "BasicPart"]["Entity"]["Name"]));
            // Three commits are listed afterwards, in states 3, 5 and 5.
            Assert.Equal(new[] { 3, 5, 5 }, Ok(client.GetAsync($"api/{register}Lot/{lotId}/Commits")).Select(c => (int)c["State"]));

            // After the 204, the query adds the lot's commit count to the count of basic rows with
            // the unique name, and expects zero for both together.
            Assert.Equal(HttpStatusCode.NoContent, client.DeleteAsync($"api/{register}Lot/{lotId}").Result.StatusCode);
            Assert.Equal(0, Query<int>($"select (select count(*) from {register}commit where lotid = @lotId) + (select count(*) from {register}basic where name = @name)",
                new { lotId, name = (string)entity["Name"] }));
        }

        /// <summary>
        /// Checks that cancelling a lot change also removes a priority added in that change, while
        /// the priority from the finished version stays.
        /// </summary>
        [Fact]
        public void PrioritiesAddedToADroppedProgrammeChangeAreRemoved()
        {
            var client = Editor();
            var created = Ok(client.PostAsync("api/ProgramLot", Json(Basic(client, "Program"))));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // EntityId in the answer is the priority entity's id, which the checks below compare
            // and look up.
            var kept = (int)Ok(client.PostAsync($"api/ProgramCommit/ProgramPriority/{first}", Json(new { Code = "P1", Name = "Energy" })))["EntityId"];
            Finish(client, "ProgramLot", lotId);

            var second = (int)Ok(client.PostAsync($"api/ProgramLot/{lotId}/StartModification", null))["Id"];
            var added = (int)Ok(client.PostAsync($"api/ProgramCommit/ProgramPriority/{second}", Json(new { Code = "P2", Name = "Health" })))["EntityId"];
            // Cancelling at lot level drops the whole second commit, including the priority added
            // to it.
            Ok(client.PostAsync($"api/ProgramLot/{lotId}/CancelModification", null));

            Assert.Equal(new[] { kept }, Ok(client.GetAsync($"api/ProgramPriorityPartNomenclature?lotId={lotId}")).Select(p => (int)p["EntityId"]));
            Assert.Equal(0, Query<int>("select count(*) from programpriority where id = @added", new { added }));
        }

        /// <summary>
        /// Links a user to one organisation and one funder and checks what this representative,
        /// with read rights only, can see and change.
        /// </summary>
        [Fact]
        public void RepresentativeReachesOnlyTheLotsOfItsOrganisationAndFunder()
        {
            var admin = Editor();
            var name = Unique("Linked");
            int organization = Organization(admin), otherOrganization = Organization(admin);
            var funder = (int)Ok(admin.PostAsync("api/FinancingOrganizationLot", Json(new { Name = Unique("Fund"), NameAlt = "Fund" })))["LotId"];
            var otherFunder = (int)Ok(admin.PostAsync("api/FinancingOrganizationLot", Json(new { Name = Unique("Fund"), NameAlt = "Fund" })))["LotId"];
            // Local function that creates a lot in the given register with the admin client,
            // finishes it and returns its lot id.
            int Lot(string register, object basic)
            {
                var lotId = (int)Ok(admin.PostAsync($"api/{register}Lot", Json(basic)))["LotId"];
                Finish(admin, register + "Lot", lotId);
                return lotId;
            }
            // All lots share one unique name, so the name filters below see only this test's lots
            // and differ only by owner.
            var purpose = Lot("Purpose", new { OrganizationLotId = organization, Name = name });
            var otherPurpose = Lot("Purpose", new { OrganizationLotId = otherOrganization, Name = name });
            var result = Lot("Result", new { OrganizationLotId = organization, Name = name, ResultType = 1, ResultSpecificationType = 2, PurposeLotId = purpose });
            var program = Lot("Program", new { FinancingOrganizationLotId = funder, Name = name });
            var otherProgram = Lot("Program", new { FinancingOrganizationLotId = otherFunder, Name = name });
            var userId = NewUserId();
            // The user is linked only to organisation and funder; lots of otherOrganization and
            // otherFunder stay outside the link.
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = organization, LotType = "ScientificOrganization" })));
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = funder, LotType = "FinancingOrganization" })));

            // A rasUser with read rights only.
            var representative = TestServer.As("rasUser", userId, "registerRnd#read");
            Assert.Equal(new[] { purpose }, Ok(representative.GetAsync($"api/PurposeCommitNomenclature?textFilter={name}")).Select(c => (int)c["LotId"]));
            Assert.Equal(new[] { result }, Ok(representative.GetAsync($"api/ResultCommitNomenclature?textFilter={name}")).Select(c => (int)c["LotId"]));
            Assert.Equal(new[] { program }, Ok(representative.PostAsync("api/ProgramCommit/Actual/Filtered", Json(new { ProgramName = name, Limit = 10 })))["items"].Select(c => (int)c["LotId"]));
            // The linked programme's commits can be read; the other funder's programme and the
            // other organisation's purpose are refused.
            Assert.Single(Ok(representative.GetAsync($"api/ProgramLot/{program}/Commits")));
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.GetAsync($"api/ProgramLot/{otherProgram}/Commits").Result));
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.GetAsync($"api/PurposeLot/{otherPurpose}/Commits").Result));
            // Creating a result under the linked organisation without a purpose is refused with
            // GroupModification_Required. Under another organisation, the refusal is about
            // individual permissions.
            Assert.Equal("GroupModification_Required", Error(representative.PostAsync("api/ResultLot", Json(new { OrganizationLotId = organization, Name = name })).Result));
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.PostAsync("api/PurposeLot", Json(new { OrganizationLotId = otherOrganization, Name = name })).Result));
            // A linked result can be opened for change, but finishing it needs general
            // permissions.
            Ok(representative.PostAsync($"api/ResultLot/{result}/StartModification", null));
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(representative.PostAsync("api/ResultLot/FinishModification", Json(new { LotId = result })).Result));
        }

        /// <summary>The basic data a new lot of the register is created with, its owner lot made first.</summary>
        private static JObject Basic(HttpClient client, string register)
        {
            var name = Unique(register);
            // A programme gets a new funder lot as owner; a purpose or result gets a new finished
            // organisation lot. Every value other than "Program" and "Purpose" falls to the result
            // shape, which also needs a research area.
            switch (register)
            {
                case "Program":
                    var financingLot = (int)Ok(client.PostAsync("api/FinancingOrganizationLot", Json(new { Name = Unique("Fund"), NameAlt = "Fund" })))["LotId"];
                    return JObject.FromObject(new { FinancingOrganizationLotId = financingLot, Name = name, NameAlt = name, ProgramType = 1 });
                case "Purpose":
                    return JObject.FromObject(new { OrganizationLotId = Organization(client), Name = name, NameAlt = name, IsRND = false });
                default:
                    return JObject.FromObject(new { OrganizationLotId = Organization(client), Name = name, NameAlt = name, ResultType = 2, ResultSpecificationType = 1,
                        ResultResearchAreas = new[] { new { ResearchAreaId = Query<int>("select min(id) from researcharea") } } });
            }
        }

        /// <summary>
        /// Each call gives a new user id, so each test works as a different editor with read and
        /// edit rights.
        /// </summary>
        private static HttpClient Editor() => TestServer.As("emsUser", NewUserId(), "registerRnd#read", "registerRnd#edit");

        /// <summary>
        /// Creates and finishes a scientific organisation lot with a unique name and returns its
        /// lot id.
        /// </summary>
        private static int Organization(HttpClient client)
        {
            var name = Unique("Institute");
            var lotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })))["LotId"];
            Finish(client, "OrganizationLot", lotId);
            return lotId;
        }

        /// <summary>
        /// lot is the route prefix; for example "ProgramLot" gives
        /// api/ProgramLot/FinishModification.
        /// </summary>
        private static void Finish(HttpClient client, string lot, int lotId) =>
            Ok(client.PostAsync($"api/{lot}/FinishModification", Json(new { LotId = lotId })));

        private static HttpContent Json(object value) => TestServer.Json(value);

        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static int NewUserId()
        {
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        /// <summary>
        /// One connection per query. QuerySingleOrDefault gives default(T) when no row comes back
        /// and throws on more than one row.
        /// </summary>
        private static T Query<T>(string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(Ris))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        /// <summary>The answer's body; the status and body are shown when it is no success.</summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(HttpResponseMessage response)
        {
            // The body is read before the status check so that a wrong status shows the body in
            // the failure message.
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            // Only the name of the first entry of errorMessages is returned.
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }
    }
}
