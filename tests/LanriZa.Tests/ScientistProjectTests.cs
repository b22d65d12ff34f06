/*
 * Drives the scientist, project, organization and related registers end to end through an HTTP
 * test server, then checks the answers against the API and, in places, directly against two
 * PostgreSQL databases. Each test builds a client from a role, a user id and permission strings.
 * It creates lots, edits their parts inside an open commit and closes that commit with Finish
 * before it starts the next modification. Parts of a later version are addressed through that
 * version's commit id. Unique names and random user ids and personal numbers let repeated runs
 * share the databases without clashing, and the Ok and Error helpers block on each request.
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
    /// The scientist register and the project register: lots, their versions and
    /// parts, and the lists that join projects and scientists.
    /// </summary>
    public class ScientistProjectTests
    {
        /// <summary>
        /// Query uses this database to read rows the API writes for scientists and projects
        /// (scientistbasic, projectbasic, projectcommit) and to pick a language id.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";

        /// <summary>
        /// Query uses this second database to insert and remove rows behind the API's back
        /// (assignmentpositionpublication, academic ranks), to set up conditions the API then
        /// checks.
        /// </summary>
        private const string Ras = "Host=127.0.0.1;Port=5433;Database=ras;Username=postgres";

        /// <summary>
        /// Shared by every call to NewUserId. System.Random is not thread-safe, so each use is
        /// locked on this instance.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Two versions of one scientist lot. The first version adds the basic part, a language
        /// skill and other data. The second renames the scientist and erases the skill. The test
        /// then checks part histories, the lot's commit list and the lookups by lot number.
        /// </summary>
        [Fact]
        public void ScientistIsRegisteredChangedAndListed()
        {
            var client = Editor(NewUserId());
            var name = Unique("Scientist");
            var uic = NewUic();
            // Takes any existing language row, so the ris database must already hold at least one
            // language.
            var languageId = Query<int>(Ris, "select min(id) from language");

            // The create answer is the new lot's first commit: its Id, LotId, Lot.Number and
            // ScientistBasicPart.EntityId are all read below.
            var created = Ok(client.PostAsync("api/ScientistLot", Json(new { Uic = uic, Name = name, NameAlt = name + " EN", IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // Editing the basic part of the open first commit needs the entity id that the create
            // answer reported.
            Ok(client.PutAsync($"api/ScientistCommit/ScientistBasic/{first}", Json(new { Id = (int)created["ScientistBasicPart"]["EntityId"], Uic = uic, Name = name, NameAlt = name + " EN", IsActive = true })));
            Ok(client.PostAsync($"api/ScientistCommit/LanguageSkill/{first}", Json(new { LanguageId = languageId })));
            Ok(client.PostAsync($"api/ScientistCommit/ScientistOther/{first}", Json(new { KeyWords = "optics" })));
            // Closing this commit is what lets StartModification below open a second version.
            Finish(client, lotId);

            // The returned Id is the new commit; every part call for the second version goes
            // through it.
            var second = (int)Ok(client.PostAsync($"api/ScientistLot/{lotId}/StartModification", null))["Id"];
            // The basic part must be started for modification in this commit before it can be
            // changed, and the PUT must carry the EntityId this answer returns.
            var basic = Ok(client.PostAsync($"api/ScientistCommit/ScientistBasic/{second}/StartModification", null));
            Ok(client.PutAsync($"api/ScientistCommit/ScientistBasic/{second}", Json(new { Id = (int)basic["EntityId"], Uic = uic, Name = name + " renamed", NameAlt = name + " EN", IsActive = true })));
            // The skill is listed by commit id, but Erase and History are addressed by the part's
            // own Id taken from the first list entry.
            var skillPart = (int)Ok(client.GetAsync($"api/ScientistCommit/LanguageSkill/{second}"))[0]["Id"];
            Ok(client.PostAsync($"api/ScientistCommit/LanguageSkill/{skillPart}/Erase", null));
            Finish(client, lotId);

            var history = Ok(client.GetAsync($"api/ScientistCommit/ScientistBasic/{second}/History"));
            // History comes newest commit first, so commit number 2 (the rename) precedes 1, and
            // element 0 holds the renamed name.
            Assert.Equal(new[] { 2, 1 }, history.Select(h => (int)h["commit"]["Number"]));
            Assert.Equal(name + " renamed", (string)history[0]["part"]["Entity"]["Name"]);
            // The erased skill's history shows state 6 in the second commit, then state 3 from the
            // first.
            Assert.Equal(new[] { 6, 3 }, Ok(client.GetAsync($"api/ScientistCommit/LanguageSkill/{skillPart}/History")).Select(h => (int)h["part"]["State"]));
            // Commits of the lot are listed newest first as (State, Number) pairs: the second
            // commit with state 3, the first with state 5.
            Assert.Equal(new[] { (3, 2), (5, 1) }, Ok(client.GetAsync($"api/ScientistLot/{lotId}/Commits")).Select(c => ((int)c["State"], (int)c["Number"])));

            // The lot number stays the same across versions. The person nomenclature shows the
            // latest name under it, and GetIdsByNumber resolves it to the second commit.
            var number = (int)created["Lot"]["Number"];
            Assert.Contains(Ok(client.GetAsync("api/Person/Nomenclature/PersonLot")), l => (int)l["Number"] == number && (string)l["Name"] == name + " renamed");
            Assert.Equal(second, (int)Ok(client.GetAsync($"api/ScientistCommit/GetIdsByNumber/{number}"))["CommitId"]);
        }

        /// <summary>
        /// A project that points at a finished organization and a finished scientist through its
        /// basic part and its team and partner lists. A second version renames it and gives the
        /// team member a position. The test then checks the lookups, the scientist-side lists, the
        /// linked results and the public search.
        /// </summary>
        [Fact]
        public void ProjectIsRegisteredChangedAndListedWithItsScientists()
        {
            var client = Editor(NewUserId());
            var name = Unique("Project");
            // A project lot cannot be created without an organization lot (see the rules test
            // below), so one is made and finished first.
            var organizationLotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name + " institute", NameAlt = name, IsActive = true })))["LotId"];
            Finish(client, organizationLotId, "OrganizationLot");
            var scientist = Ok(client.PostAsync("api/ScientistLot", Json(new { Uic = NewUic(), Name = Unique("Scientist"), IsActive = true })));
            int scientistLotId = (int)scientist["LotId"], scientistCommitId = (int)scientist["Id"];
            // The scientist lot is finished before any project refers to it.
            Finish(client, scientistLotId);

            var created = Ok(client.PostAsync("api/ProjectLot", Json(new { Name = name, OrganizationLotId = organizationLotId })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // The basic part itself also refers to the scientist lot, with IsRND set.
            Ok(client.PutAsync($"api/ProjectCommit/ProjectBasic/{first}", Json(new { Id = (int)created["ProjectBasicPart"]["EntityId"], Name = name, NameAlt = name + " EN", OrganizationLotId = organizationLotId, IsRND = true, ScientistLotId = scientistLotId })));
            Ok(client.PostAsync($"api/ProjectCommit/ProjectTeamScientist/{first}", Json(new { IsRND = true, ScientistLotId = scientistLotId })));
            Ok(client.PostAsync($"api/ProjectCommit/ProjectPartnerScientist/{first}", Json(new { IsRND = true, ScientistLotId = scientistLotId })));
            Finish(client, lotId, "ProjectLot");

            var second = (int)Ok(client.PostAsync($"api/ProjectLot/{lotId}/StartModification", null))["Id"];
            var basic = Ok(client.PostAsync($"api/ProjectCommit/ProjectBasic/{second}/StartModification", null));
            Ok(client.PutAsync($"api/ProjectCommit/ProjectBasic/{second}", Json(new { Id = (int)basic["EntityId"], Name = name + " renamed", OrganizationLotId = organizationLotId, IsRND = true, ScientistLotId = scientistLotId })));
            // Take the team entry's part id in the second commit; StartModification and PUT are
            // then addressed by that part id, not by the commit id.
            var teamPart = (int)Ok(client.GetAsync($"api/ProjectCommit/ProjectTeamScientist/{second}"))[0]["Id"];
            var team = Ok(client.PostAsync($"api/ProjectCommit/ProjectTeamScientist/{teamPart}/StartModification", null));
            Ok(client.PutAsync($"api/ProjectCommit/ProjectTeamScientist/{teamPart}", Json(new { Id = (int)team["EntityId"], IsRND = true, ScientistLotId = scientistLotId, Position = "leader" })));
            Finish(client, lotId, "ProjectLot");

            Assert.Equal(new[] { 2, 1 }, Ok(client.GetAsync($"api/ProjectCommit/ProjectBasic/{second}/History")).Select(h => (int)h["commit"]["Number"]));
            Assert.Equal(new[] { (3, 2), (5, 1) }, Ok(client.GetAsync($"api/ProjectLot/{lotId}/Commits")).Select(c => ((int)c["State"], (int)c["Number"])));
            // Reading the team list of the second commit again proves the position was stored on
            // the modified entity.
            Assert.Equal("leader", (string)Ok(client.GetAsync($"api/ProjectCommit/ProjectTeamScientist/{second}"))[0]["Entity"]["Position"]);

            var number = (int)created["Lot"]["Number"];
            // The name is sent upper-cased and the lookup is still expected to return exactly this
            // lot, because the name is unique.
            Assert.Equal(new[] { lotId }, Ok(client.GetAsync($"api/ProjectCommitNomenclature?organizationLotId={organizationLotId}&textFilter={name.ToUpper()}")).Select(c => (int)c["LotId"]));
            // Looking a project up by lot id returns its latest commit, the second one.
            Assert.Equal(second, (int)Ok(client.GetAsync($"api/ProjectCommitNomenclature/{lotId}"))["Id"]);
            Assert.Contains(Ok(client.GetAsync("api/Project/Nomenclature/ProjectLot")), l => (int)l["Number"] == number && (string)l["Name"] == name + " renamed");
            Assert.Equal(second, (int)Ok(client.GetAsync($"api/ProjectCommit/GetIdsByNumber/{number}"))["CommitId"]);
            // Each of the three scientist-side lists is keyed by the scientist's commit id and is
            // expected to return only the project's latest commit.
            foreach (var list in new[] { "ScientistProjectTeam", "ScientistProjectPartner", "ScientistSupervisor" })
                Assert.Equal(new[] { second }, Ok(client.GetAsync($"api/{list}/{scientistCommitId}")).Select(c => (int)c["Id"]));
            // A result lot tied to this project through ProjectLotId; ProjectResult keyed by the
            // project's first commit id lists it once it is finished.
            var resultLotId = (int)Ok(client.PostAsync("api/ResultLot", Json(new { Name = name + " result", OrganizationLotId = organizationLotId, ProjectLotId = lotId })))["LotId"];
            Finish(client, resultLotId, "ResultLot");
            Assert.Equal(new[] { resultLotId }, Ok(client.GetAsync($"api/ProjectResult/{first}")).Select(r => (int)r["LotId"]));
            // A client with the rasUser role, a fresh user id and only the edit permission is
            // refused the same list with this error name.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", NewUserId(), "registerRnd#edit").GetAsync($"api/ProjectResult/{first}").Result));
            // Single() fails unless the anonymous search by the result's unique name finds exactly
            // one result; no research areas were added, so that list is empty.
            var results = Ok(TestServer.Anonymous().PostAsync("api/Public/Search/Result", Json(new { ResultName = name + " result", Limit = 10 })));
            Assert.Empty(results["Result"].Single()["ResultBasicPart"]["Entity"]["ResultResearchAreas"]);
        }

        /// <summary>
        /// Rules on a scientist lot: personal number checks, a join to an organization when the lot
        /// is created, and publication erase blocked while the publication is referenced elsewhere.
        /// It then erases the whole lot and reverts that erase, and links the lot to a person from
        /// the other register.
        /// </summary>
        [Fact]
        public void ScientistRulesOnPersonalNumberPublicationsAndTheWholeLot()
        {
            var client = Editor(NewUserId());
            var name = Unique("Scientist");
            var uic = NewUic();
            // A personal number of only whitespace is refused.
            Assert.Equal("Person_UicEmpty", Error(client.PostAsync("api/ScientistLot", Json(new { Uic = " ", Name = name })).Result));
            var organization = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name + " institute", NameAlt = name, IsActive = true })));
            var organizationLotId = (int)organization["LotId"];
            Finish(client, organizationLotId, "OrganizationLot");

            // The two query parameters make creation also add an academic title part that points
            // at the organization's lot and commit and is marked current.
            var created = Ok(client.PostAsync($"api/ScientistLot?organizationLotId={organizationLotId}&scientistJoinType=CurrentAcademicRank", Json(new { Uic = uic, Name = name, IsActive = true, BirthDate = "1985-05-01" })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            var title = Ok(client.GetAsync($"api/ScientistCommit/ScientistAcademicTitle/{first}"))[0]["Entity"];
            Assert.Equal((organizationLotId, true, (int)organization["Id"]), ((int)title["OrganizationLotId"], (bool)title["IsCurrent"], (int)title["OrganizationCommit"]["Id"]));
            // The publication's Id is used at the later insert into assignmentpositionpublication.
            var publication = Ok(client.PostAsync($"api/ScientistCommit/Publication/{first}", Json(new { OriginalTitle = "On light", Year = 2020 })));
            var otherLotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name + " other", NameAlt = name, IsActive = true })))["LotId"];
            // A second title at another organization lot, not current; it gives the scientist an
            // organization other than the group modification's.
            Ok(client.PostAsync($"api/ScientistCommit/ScientistAcademicTitle/{first}", Json(new { OrganizationLotId = otherLotId, IsCurrent = false })));
            Finish(client, lotId);

            var groupModificationId = (int)Ok(client.PostAsync("api/GroupModification", Json(new { LotId = organizationLotId, Type = "ScientificOrganization" })))["Id"];
            // Erasing through a group modification of the first organization is refused because of
            // the other title, and the Assert.Single that follows shows the refusal left no new
            // commit.
            Assert.Equal("GroupModification_ScientistHasAnotherOrganization", Error(client.PostAsync($"api/ScientistLot/{lotId}/StartModificationErase/{groupModificationId}", null).Result));
            Assert.Single(Ok(client.GetAsync($"api/ScientistLot/{lotId}/Commits")));
            // The same number padded with spaces still counts as taken.
            Assert.Equal("Person_UicExists", Error(client.PostAsync("api/ScientistLot", Json(new { Uic = " " + uic + " ", Name = name })).Result));

            var second = (int)Ok(client.PostAsync($"api/ScientistLot/{lotId}/StartModification", null))["Id"];
            var partId = (int)Ok(client.GetAsync($"api/ScientistCommit/Publication/{second}"))[0]["Id"];
            // A row in assignmentpositionpublication pointing at the publication makes the erase
            // fail; deleting that row lets the next erase return state 6. The delete uses
            // "returning id" so that Query has a single value to read.
            var selected = Query<int>(Ras, "insert into assignmentpositionpublication (publicationid) values (@id) returning id", new { id = (int)publication["Id"] });
            Assert.Equal("Publication_DeleteIsUnavailableRightNow", Error(client.PostAsync($"api/ScientistCommit/Publication/{partId}/Erase", null).Result));
            Query<int>(Ras, "delete from assignmentpositionpublication where id = @selected returning id", new { selected });
            Assert.Equal(6, (int)Ok(client.PostAsync($"api/ScientistCommit/Publication/{partId}/Erase", null))["State"]);
            // Cancelling drops the second commit with its erased publication, so the lot's next
            // commit starts from the finished first one.
            Ok(client.PostAsync($"api/ScientistLot/{lotId}/CancelModification", null));

            // Erasing the whole lot yields a commit with state 6 that still carries the
            // scientist's name.
            var erased = Ok(client.PostAsync("api/ScientistLot/EraseModification", Json(new { LotId = lotId, Reason = "left" })));
            Assert.Equal((6, name), ((int)erased["State"], (string)erased["ScientistBasicPart"]["Entity"]["Name"]));
            // Starting a revert inside a group modification gives state 8 and records that group
            // modification. It is cancelled so the direct revert below can run.
            var reverting = Ok(client.PostAsync($"api/ScientistLot/{lotId}/StartModificationRevertErase?groupModificationId={groupModificationId}", null));
            Assert.Equal((8, groupModificationId), ((int)reverting["State"], (int)reverting["GroupModificationId"]));
            Ok(client.PostAsync($"api/ScientistLot/{lotId}/CancelModification", null));
            Assert.Equal(3, (int)Ok(client.PostAsync("api/ScientistLot/RevertEraseModification", Json(new { LotId = lotId, Reason = "back" })))["State"]);
            // Only the erase and the revert add commits, so three remain; the cancelled commits
            // leave none.
            Assert.Equal(new[] { 3, 5, 5 }, Ok(client.GetAsync($"api/ScientistLot/{lotId}/Commits")).Select(c => (int)c["State"]));

            Assert.Equal(lotId, (int)Ok(client.GetAsync($"api/ScientistCommit/{first}"))["Lot"]["Id"]);
            TestServer.StandIns();
            // A person is registered in the other register; its id is then found by name and
            // linked to this scientist lot.
            var personId = RasRegister.Person(name, "");
            Assert.Equal(new[] { personId }, Ok(client.GetAsync($"api/ScientistCommitNomenclature?textFilter={name}")).Select(p => (int)p["Id"]));
            Assert.Equal(name, (string)Ok(client.GetAsync($"api/ScientistCommitNomenclature/{personId}"))["Name"]);
            Ok(client.GetAsync($"api/ScientistCommit/connectRegisterDissertationsPersonWithScientistLot?lotId={lotId}&personId={personId}"));
            // Adds, in the ras database, a rank type, a rank with a contract number and a part in
            // state 3 on the person's commit (rascommit rows whose lotid is the person id).
            // QuerySingleOrDefault throws on more than one row, so the person must have exactly
            // one commit.
            Query<int>(Ras, @"with t as (insert into academicranktype (name) values ('Професор') returning id),
                r as (insert into academicrank (academicranktypeid, numberofcontract) select id, '17/2019' from t returning id)
                insert into academicrankpart (commitid, entityid, state) select c.id, r.id, 3 from rascommit c, r where c.lotid = @personId returning id", new { personId });
            // The dissertations for the first title come from the linked person's ranks: the rank
            // type name maps to HonorisName and the contract number to DiplomNumber.
            var titles = Ok(client.GetAsync($"api/ScientistCommit/ScientistAcademicTitle/{first}/GetDissertations"));
            Assert.Equal(new[] { ("Професор", "17/2019") }, titles.Select(t => ((string)t["HonorisName"], (string)t["DiplomNumber"])));
            // The same name filter is expected to match once with the 30–50 age range and this
            // organization, and not at all with the 20–35 range.
            var filtered = Ok(client.PostAsync("api/ScientistCommit/Actual/Filtered", Json(new { ScientistName = name, OrganizationLotId = organizationLotId, AgeFrom = 30, AgeTo = 50, Offset = 0, Limit = 10 })));
            Assert.Equal(1, (int)filtered["count"]);
            Assert.Equal(0, (int)Ok(client.PostAsync("api/ScientistCommit/Actual/Filtered", Json(new { ScientistName = name, AgeFrom = 20, AgeTo = 35, Offset = 0, Limit = 10 })))["count"]);
        }

        /// <summary>
        /// A read-only representative of a scientist lot sees a masked personal number. When an
        /// editor sends that masked value back, the stored number stays as it was.
        /// </summary>
        [Fact]
        public void PersonalNumberIsHiddenFromRepresentativesAndKeptWhenSentMasked()
        {
            var client = Editor(NewUserId());
            var uic = NewUic();
            var created = Ok(client.PostAsync("api/ScientistLot", Json(new { Uic = uic, Name = Unique("Scientist"), IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            var userId = NewUserId();
            // Links the new user to the scientist lot, which makes them a representative of it.
            Ok(client.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = lotId, LotType = "Scientist" })));

            var representative = TestServer.As("rasUser", userId, "registerRnd#read");
            var masked = (string)Ok(representative.GetAsync($"api/ScientistCommit/ScientistBasic/{first}"))["Entity"]["Uic"];
            // NewUic always gives ten digits, and the reader sees the first six followed by four
            // asterisks; for example 0001234567 is shown as 000123****.
            Assert.Equal(uic.Substring(0, 6) + "****", masked);
            // The editor sends the masked number as Uic while changing the name; the check below
            // reads scientistbasic directly to show the full number was kept.
            Ok(client.PutAsync($"api/ScientistCommit/ScientistBasic/{first}", Json(new { Id = (int)created["ScientistBasicPart"]["EntityId"], Uic = masked, Name = "Renamed", IsActive = true })));
            Assert.Equal(uic, Query<string>(Ris, "select uic from scientistbasic where id = @id", new { id = (int)created["ScientistBasicPart"]["EntityId"] }));
        }

        /// <summary>
        /// A representative linked to one organization may add scientists and projects only for
        /// that organization and only inside a group modification. A lot opened that way cannot be
        /// finished by an editor while the group modification holds it.
        /// </summary>
        [Fact]
        public void RepresentativesAddScientistsAndProjectsOnlyForTheirOrganisationInAGroupModification()
        {
            var admin = Editor(NewUserId());
            var name = Unique("Institute");
            var organizationLotId = (int)Ok(admin.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })))["LotId"];
            var otherLotId = (int)Ok(admin.PostAsync("api/OrganizationLot", Json(new { Name = name + " other", NameAlt = name, IsActive = true })))["LotId"];
            Finish(admin, organizationLotId, "OrganizationLot");
            var userId = NewUserId();
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = organizationLotId, LotType = "ScientificOrganization" })));

            var representative = TestServer.As("rasUser", userId, "registerRnd#read", "registerRnd#edit");
            var scientist = new { Uic = NewUic(), Name = Unique("Scientist"), IsActive = true };
            // Without an organization, or with one the user is not linked to, the refusal is about
            // individual permissions.
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.PostAsync("api/ScientistLot", Json(scientist)).Result));
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.PostAsync($"api/ScientistLot?organizationLotId={otherLotId}", Json(scientist)).Result));
            // With the user's own organization the only thing missing is a group modification, for
            // both a scientist and a project.
            Assert.Equal("GroupModification_Required", Error(representative.PostAsync($"api/ScientistLot?organizationLotId={organizationLotId}", Json(scientist)).Result));
            Assert.Equal("GroupModification_Required", Error(representative.PostAsync("api/ProjectLot", Json(new { Name = name, OrganizationLotId = organizationLotId })).Result));

            var groupModificationId = (int)Ok(representative.PostAsync("api/GroupModification", Json(new { LotId = organizationLotId, Type = "ScientificOrganization" })))["Id"];
            // ScientificDegree as the join type adds an academic rank part for the organization,
            // and the commit records the group modification.
            var created = Ok(representative.PostAsync($"api/ScientistLot?organizationLotId={organizationLotId}&groupModificationId={groupModificationId}&scientistJoinType=ScientificDegree", Json(scientist)));
            Assert.Equal(groupModificationId, (int)created["GroupModificationId"]);
            var degree = Ok(representative.GetAsync($"api/ScientistCommit/ScientistAcademicRank/{(int)created["Id"]}"));
            Assert.Equal(new[] { organizationLotId }, degree.Select(d => (int)d["Entity"]["OrganizationLotId"]));
            Assert.Equal("Lot_CommitIsUnderGroupModification", Error(admin.PostAsync("api/ScientistLot/FinishModification", Json(new { LotId = (int)created["LotId"] })).Result));
        }

        /// <summary>
        /// Rules on a project lot: it needs an organization and cannot lose it, and its basic part
        /// cannot be erased. Cancelling a part restores the earlier entity, while erasing and
        /// reverting the lot keep the financing data. A draft lot can also be deleted with every
        /// commit it has.
        /// </summary>
        [Fact]
        public void ProjectRulesOnTheOrganisationAndTheWholeLot()
        {
            var client = Editor(NewUserId());
            var name = Unique("Project");
            // The refusal comes before anything else is checked.
            Assert.Equal("Organization_CannotCreateLotWithoutOrganization", Error(client.PostAsync("api/ProjectLot", Json(new { Name = name })).Result));
            var organizationLotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name + " institute", NameAlt = name, IsActive = true })))["LotId"];
            Finish(client, organizationLotId, "OrganizationLot");
            var created = Ok(client.PostAsync("api/ProjectLot", Json(new { Name = name, OrganizationLotId = organizationLotId })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // A basic part without OrganizationLotId is refused.
            Assert.Equal("Project_CannotRemoveOrganization", Error(client.PutAsync($"api/ProjectCommit/ProjectBasic/{first}", Json(new { Id = (int)created["ProjectBasicPart"]["EntityId"], Name = name })).Result));
            var fund = (int)Ok(client.PostAsync("api/FinancingOrganizationLot", Json(new { Name = name + " fund", NameAlt = name })))["LotId"];
            Finish(client, fund, "FinancingOrganizationLot");
            var programme = (int)Ok(client.PostAsync("api/ProgramLot", Json(new { Name = name + " programme", FinancingOrganizationLotId = fund })))["LotId"];
            Finish(client, programme, "ProgramLot");
            // The programme gets a second finished version before the project points at it by lot
            // id; the public search below is expected to report that same lot id.
            Ok(client.PostAsync($"api/ProgramLot/{programme}/StartModification", null));
            Finish(client, programme, "ProgramLot");
            // The financing part comes back as one object, not a list; its EntityId is required
            // for the PUT.
            var financing = Ok(client.GetAsync($"api/ProjectCommit/ProjectFinancingInformation/{first}"));
            Ok(client.PutAsync($"api/ProjectCommit/ProjectFinancingInformation/{first}", Json(new { Id = (int)financing["EntityId"], PrimaryFinancingBudget = 1000m, ProgramLotPrimaryFinancingId = programme })));
            Ok(client.PostAsync($"api/ProjectCommit/ProjectPartnerOrganization/{first}", Json(new { OrganizationLotId = organizationLotId })));
            Finish(client, lotId, "ProjectLot");

            var number = (int)created["Lot"]["Number"];
            // The multi-select lookup finds the lot when searching by its number.
            var picked = Ok(client.GetAsync($"api/ProjectCommitNomenclature/MultiSelect?textFilter={number}"));
            Assert.Contains(picked["Result"], c => (int)c["LotId"] == lotId);
            Assert.Equal(1, (int)Ok(client.PostAsync("api/ProjectCommit/Actual/Filtered", Json(new { ProjectName = name, Offset = 0, Limit = 10 })))["TotalRecords"]);
            var listed = Ok(TestServer.Anonymous().PostAsync("api/Public/Search/Project", Json(new { ProjectName = name, Limit = 10 })))["Result"].Single();
            Assert.Equal(programme, (int)listed["ProjectFinancingInformationPart"]["Entity"]["ProgramCommitPrimaryFinancing"]["LotId"]);

            var second = (int)Ok(client.PostAsync($"api/ProjectLot/{lotId}/StartModification", null))["Id"];
            // The basic part of a project cannot be erased.
            Assert.Equal("Part_CannotBeErased", Error(client.PostAsync($"api/ProjectCommit/ProjectBasic/{second}/Erase", null).Result));
            var basic = Ok(client.PostAsync($"api/ProjectCommit/ProjectBasic/{second}/StartModification", null));
            Ok(client.PutAsync($"api/ProjectCommit/ProjectBasic/{second}", Json(new { Id = (int)basic["EntityId"], Name = "Other", OrganizationLotId = organizationLotId })));
            // Cancelling the part's modification returns state 4 with the first entity and name,
            // and the check below shows the entity made by StartModification was deleted.
            var undone = Ok(client.PostAsync($"api/ProjectCommit/ProjectBasic/{second}/CancelModification", null));
            Assert.Equal((4, (int)created["ProjectBasicPart"]["EntityId"], name), ((int)undone["State"], (int)undone["EntityId"], (string)undone["Entity"]["Name"]));
            Assert.Equal(0, Query<int>(Ris, "select count(*) from projectbasic where id = @id", new { id = (int)basic["EntityId"] }));
            // The open lot commit must be cancelled before the whole lot can be erased.
            Ok(client.PostAsync($"api/ProjectLot/{lotId}/CancelModification", null));
            var erased = Ok(client.PostAsync("api/ProjectLot/EraseModification", Json(new { LotId = lotId, Reason = "stopped" })));
            Assert.Equal(6, (int)erased["State"]);
            var restored = Ok(client.PostAsync("api/ProjectLot/RevertEraseModification", Json(new { LotId = lotId, Reason = "resumed" })));
            Assert.Equal(3, (int)restored["State"]);
            // The revert answer is a new commit, and its financing part still holds the budget set
            // in the first version.
            Assert.Equal(1000m, (decimal)Ok(client.GetAsync($"api/ProjectCommit/ProjectFinancingInformation/{(int)restored["Id"]}"))["Entity"]["PrimaryFinancingBudget"]);

            // The lot's versions have left commit and financing numbers apart: a new lot still gets its own, empty financing row.
            var draft = Ok(client.PostAsync("api/ProjectLot", Json(new { Name = name + " draft", OrganizationLotId = organizationLotId })));
            // The draft's financing entity has no budget yet.
            Assert.Null((decimal?)Ok(client.GetAsync($"api/ProjectCommit/ProjectFinancingInformation/{(int)draft["Id"]}"))["Entity"]["PrimaryFinancingBudget"]);
            // Deleting a lot answers 204 and removes every commit of that lot, as the count in
            // projectcommit shows.
            Assert.Equal(HttpStatusCode.NoContent, client.DeleteAsync($"api/ProjectLot/{(int)draft["LotId"]}").Result.StatusCode);
            Assert.Equal(0, Query<int>(Ris, "select count(*) from projectcommit where lotid = @lotId", new { lotId = (int)draft["LotId"] }));
        }

        /// <summary>
        /// Two finished versions of a scientist joined to one organization. Erasing the title in
        /// the second version with a copy leaves the erased current title and a new title that is
        /// not current.
        /// </summary>
        [Fact]
        public void LeavingAnOrganisationErasesTheTitleInTheActualVersionAndKeepsAPastCopy()
        {
            var client = Editor(NewUserId());
            var name = Unique("Scientist");
            var organizationLotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name + " institute", NameAlt = name, IsActive = true })))["LotId"];
            Finish(client, organizationLotId, "OrganizationLot");
            var created = Ok(client.PostAsync($"api/ScientistLot?organizationLotId={organizationLotId}&scientistJoinType=CurrentAcademicRank", Json(new { Uic = NewUic(), Name = name, IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            Finish(client, lotId);
            var second = (int)Ok(client.PostAsync($"api/ScientistLot/{lotId}/StartModification", null))["Id"];
            Finish(client, lotId);

            // EraseWithCopy is addressed by commit id and organization lot id; the erased part
            // gets an entity different from the first version's.
            var erased = Ok(client.PostAsync($"api/ScientistCommit/ScientistAcademicTitle/{second}/EraseWithCopy/{organizationLotId}", null));
            var firstEntity = (int)Ok(client.GetAsync($"api/ScientistCommit/ScientistAcademicTitle/{first}"))[0]["EntityId"];
            Assert.NotEqual(firstEntity, (int)erased["EntityId"]);
            var parts = Ok(client.GetAsync($"api/ScientistCommit/ScientistAcademicTitle/{second}"));
            // Parts are sorted by Id so the order is fixed: the erased one (state 6, current),
            // then the copy (state 3, not current).
            Assert.Equal(new[] { (6, true), (3, false) }, parts.OrderBy(p => (int)p["Id"]).Select(p => ((int)p["State"], (bool)p["Entity"]["IsCurrent"])));
        }

        /// <summary>
        /// The emsUser role with both read and edit permissions, which is what every test uses to
        /// set up data.
        /// </summary>
        private static HttpClient Editor(int userId) => TestServer.As("emsUser", userId, "registerRnd#read", "registerRnd#edit");

        /// <summary>
        /// The register name picks the endpoint; it defaults to ScientistLot, and other registers
        /// must be named.
        /// </summary>
        private static void Finish(HttpClient client, int lotId, string register = "ScientistLot") =>
            Ok(client.PostAsync($"api/{register}/FinishModification", Json(new { LotId = lotId })));

        private static HttpContent Json(object value) => TestServer.Json(value);

        /// <summary>
        /// Ten hex digits of a new GUID keep names unique across runs, for example "Project
        /// 3f2a9c01de".
        /// </summary>
        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Formats a random id as exactly ten digits, padded with leading zeros; ids from 1000000
        /// upwards give seven to ten digits before padding.
        /// </summary>
        private static string NewUic() => NewUserId().ToString("D10");

        private static int NewUserId()
        {
            // Random.Next excludes its upper bound, so ids fall from 1000000 to one below
            // int.MaxValue.
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        /// <summary>
        /// Opens a new connection for each call. QuerySingleOrDefault returns default(T) when there
        /// is no row and throws when there is more than one.
        /// </summary>
        private static T Query<T>(string database, string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        /// <summary>The answer's body; the status and body are shown when it is no success.</summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(HttpResponseMessage response)
        {
            // The body is read before the assertion so that a wrong status shows its body in the
            // failure message.
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            // Only the first entry of errorMessages is returned; the tests compare its name with
            // the expected domain error.
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }
    }
}
