/*
 * End-to-end tests that drive the organisation register's HTTP API through clients built by
 * TestServer and check the results both in the answers and by querying three PostgreSQL databases
 * directly with Dapper. Each test makes its own lot under a unique name, enters a first version
 * with FinishModification, then opens further versions with StartModification to change, erase,
 * cancel or compare parts. The calls must follow that order: parts are added to an open commit,
 * and reads of the other databases only see a version once it has been finished. Shared state is
 * limited to the static Random used for user ids, so tests do not depend on each other's rows.
 */
using System;
using System.IO;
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
    /// The organisation register: lots, their versions and parts, the lists around them and
    /// the dissertations register kept in step when a version is entered.
    /// </summary>
    public class OrganizationTests
    {
        /// <summary>
        /// Connection strings for the three databases the tests read and seed directly; Query and
        /// QueryAll open a fresh connection on each call.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";
        private const string Ems = "Host=127.0.0.1;Port=5433;Database=ems;Username=postgres";
        private const string Ras = "Host=127.0.0.1;Port=5433;Database=ras;Username=postgres";

        /// <summary>
        /// Shared by every call to NewUserId, which takes a lock on it because Random is not safe
        /// for concurrent use.
        /// </summary>
        private static readonly Random Random = new Random();

        [Fact]
        public void OrganisationIsRegisteredChangedAndComparedAcrossVersions()
        {
            // A real EMS user row is made so that the commit list at the end can be checked
            // against this exact user name.
            var userId = EmsUser(out var userName);
            var client = Editor(userId);
            var name = Unique("Institute");
            // min(id) picks one row even if the name occurs more than once; if there is no match
            // the query gives null, which Dapper maps to 0 for int.
            var typeId = Query<int>(Ris, "select min(id) from organizationtype where name = 'Научна организация'");
            var ownershipId = Query<int>(Ris, "select min(id) from ownershiptype where name = 'Държавна'");
            var areaId = Query<int>(Ris, "select min(id) from researcharea where code = '4.1'");

            // Creating a lot opens its first commit; the answer carries the commit Id, the LotId
            // and the basic part whose EntityId the following PUT must name.
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name + " EN", Uic = "175000001", IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // The basic section is a single part addressed by the commit id, and the PUT sets the
            // organisation type that the RAS row shows later.
            Ok(client.PutAsync($"api/OrganizationCommit/OrganizationBasic/{first}", Json(new { Id = (int)created["OrganizationBasicPart"]["EntityId"], Name = name, NameAlt = name + " EN", Uic = "175000001", IsActive = true, OrganizationTypeId = typeId })));
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationFinancingInformation/{first}", Json(new { OwnershipTypeId = ownershipId })));
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{first}", Json(new { ResearchAreaId = areaId, IsAccredited = true, IsActive = true })));
            // Finishing enters the first version; only then is the RAS institution row written,
            // keyed by the lot id and carrying type and ownership names.
            Finish(client, lotId);

            var institution = Query<dynamic>(Ras, "select * from institution where id = @lotId", new { lotId });
            Assert.Equal((name, "Научна организация", "Държавна"), ((string)institution.name, (string)institution.institutiontypename, (string)institution.ownershiptypename));

            // Starting a modification on the lot opens commit number 2; its Id is the path key for
            // the single-part calls below.
            var second = (int)Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null))["Id"];
            // A single part must be started before it is changed: the answer holds the new copy's
            // EntityId, which the PUT has to send as Id.
            var basic = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationBasic/{second}/StartModification", null));
            Ok(client.PutAsync($"api/OrganizationCommit/OrganizationBasic/{second}", Json(new { Id = (int)basic["EntityId"], Name = name + " renamed", NameAlt = name + " EN", IsActive = true, OrganizationTypeId = typeId })));
            // Collection entries, unlike single parts, are addressed by their own part Id, so the
            // area's part Id is read from the list of the new commit.
            var areaPart = (int)Ok(client.GetAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{second}"))[0]["Id"];
            var area = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{areaPart}/StartModification", null));
            Ok(client.PutAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{areaPart}", Json(new { Id = (int)area["EntityId"], ResearchAreaId = areaId, IsAccredited = false, IsActive = true })));

            // Each difference is a Key with a two-item tuple: m_Item1 holds this commit's value
            // (false here) and m_Item2 the entered one (true).
            var differences = Ok(client.GetAsync($"api/ComparePart/OrganizationAccreditedResearchArea/{areaPart}"));
            Assert.Contains(differences, d => (string)d["Key"] == "IsAccredited" && !(bool)d["Value"]["m_Item1"] && (bool)d["Value"]["m_Item2"]);

            Finish(client, lotId);
            // History lists the part's versions newest first, so commit 2 with the new name comes
            // before commit 1.
            var history = Ok(client.GetAsync($"api/OrganizationCommit/OrganizationBasic/{second}/History"));
            Assert.Equal(new[] { (2, name + " renamed"), (1, name) }, history.Select(h => ((int)h["commit"]["Number"], (string)h["part"]["Entity"]["Name"])));
            Assert.Equal(name + " renamed", Query<string>(Ras, "select name from institution where id = @lotId", new { lotId }));

            // A modification that is started and then cancelled leaves no commit behind, so the
            // list below still holds only numbers 2 and 1.
            Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null));
            Ok(client.PostAsync($"api/OrganizationLot/{lotId}/CancelModification", null));
            var commits = Ok(client.GetAsync($"api/OrganizationLot/{lotId}/Commits"));
            // The newest entered commit has state 3 and the older one state 5; both record the EMS
            // user who made them.
            Assert.Equal(new[] { (3, 2, userName), (5, 1, userName) }, commits.Select(c => ((int)c["State"], (int)c["Number"], (string)c["User"]["Username"])));

            // Each action writes a workflow note for the lot, starting with the controller, part
            // and action names.
            var notes = QueryAll<string>(Ris, "select note from actionworkflow where organizationlotid = @lotId", new { lotId });
            Assert.Contains(notes, n => n.StartsWith("OrganizationCommit:OrganizationBasic:PutEntity"));
            Assert.Contains(notes, n => n.StartsWith("OrganizationCommit:OrganizationAccreditedResearchArea:StartModification"));

            // A fresh user with read and edit rights but no link to this lot is refused on
            // individual permissions, unlike the linked user in the public-user test.
            var stranger = TestServer.As("rasUser", NewUserId(), "registerRnd#read", "registerRnd#edit");
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(stranger.GetAsync($"api/OrganizationLot/{lotId}/Commits").Result));
        }

        [Fact]
        public void SinglePartChangesAreUndoneAndErasedSectionsLeaveTheNextVersion()
        {
            var client = Editor(NewUserId());
            var name = Unique("Institute");
            // Created without the Other section, which the next line adds so that a later version
            // can erase it.
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationOther/{first}", Json(new { CreationAct = "Act 12/2001" })));
            Finish(client, lotId);

            var second = (int)Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null))["Id"];
            // The basic section cannot be erased in a new version.
            Assert.Equal("Part_CannotBeErased", Error(client.PostAsync($"api/OrganizationCommit/OrganizationBasic/{second}/Erase", null).Result));

            var basic = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationBasic/{second}/StartModification", null));
            Ok(client.PutAsync($"api/OrganizationCommit/OrganizationBasic/{second}", Json(new { Id = (int)basic["EntityId"], Name = "Other name", NameAlt = name, IsActive = true })));
            // Cancelling a started single part returns it to state 4 and to the first version's
            // entity, as the assert below checks.
            var undone = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationBasic/{second}/CancelModification", null));
            Assert.Equal((4, (int)created["OrganizationBasicPart"]["EntityId"], name), ((int)undone["State"], (int)undone["EntityId"], (string)undone["Entity"]["Name"]));
            // The copy made by StartModification is deleted when the change is cancelled, so its
            // organizationbasic row is gone.
            Assert.Null(Query<int?>(Ris, "select id from organizationbasic where id = @id", new { id = (int)basic["EntityId"] }));

            // Erasing the Other section answers with state 6; once finished, its history shows 6
            // for version 2 and 3 for version 1.
            Assert.Equal(6, (int)Ok(client.PostAsync($"api/OrganizationCommit/OrganizationOther/{second}/Erase", null))["State"]);
            Finish(client, lotId);
            var history = Ok(client.GetAsync($"api/OrganizationCommit/OrganizationOther/{second}/History"));
            Assert.Equal(new[] { 6, 3 }, history.Select(h => (int)h["part"]["State"]));

            var third = (int)Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null))["Id"];
            // An erased single part does not carry into the next version: the GET for version 3
            // returns a JSON null.
            Assert.Equal(JTokenType.Null, Ok(client.GetAsync($"api/OrganizationCommit/OrganizationOther/{third}")).Type);
        }

        [Fact]
        public void CollectionEntriesKeepTheirRulesAndGoBackOnCancel()
        {
            var client = Editor(NewUserId());
            var name = Unique("Institute");
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            // Support staff entries are unique by year within a commit; a second entry for 2021 is
            // refused with Lot_UniqueField.
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationSupportStaff/{first}", Json(new { Year = 2021, AdministrativeFulltimeCount = 4 })));
            Assert.Equal("Lot_UniqueField", Error(client.PostAsync($"api/OrganizationCommit/OrganizationSupportStaff/{first}", Json(new { Year = 2021 })).Result));
            var laser = Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{first}", Json(new { Name = "Laser", Year = 2019 })));
            Finish(client, lotId);

            var second = (int)Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null))["Id"];
            // In a new version the equipment entry shares the first version's entity and points
            // back to its first part through InitialPartId, in state 4.
            var entry = Ok(client.GetAsync($"api/OrganizationCommit/Equipment/{second}"))[0];
            int partId = (int)entry["Id"];
            Assert.Equal(((int)laser["Id"], (int)laser["EntityId"], 4), ((int)entry["InitialPartId"], (int)entry["EntityId"], (int)entry["State"]));

            // Erase on an unchanged entry gives state 6, and cancelling that erase brings it back
            // to 4.
            Assert.Equal(6, (int)Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{partId}/Erase", null))["State"]);
            Assert.Equal(4, (int)Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{partId}/CancelModification", null))["State"]);
            // Starting a change copies the entity; cancelling drops the copy and the entry again
            // shows the original EntityId and name.
            var copy = Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{partId}/StartModification", null));
            Ok(client.PutAsync($"api/OrganizationCommit/Equipment/{partId}", Json(new { Id = (int)copy["EntityId"], Name = "Laser 2", Year = 2022 })));
            var undone = Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{partId}/CancelModification", null));
            Assert.Equal(((int)laser["EntityId"], "Laser"), ((int)undone["EntityId"], (string)undone["Entity"]["Name"]));

            // An entry added in this version has no earlier part, so cancelling removes the part
            // and its equipment row, leaving only the carried entry.
            var added = Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{second}", Json(new { Name = "Microscope", Year = 2023 })));
            Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{(int)added["Id"]}/CancelModification", null));
            Assert.Equal(new[] { partId }, Ok(client.GetAsync($"api/OrganizationCommit/Equipment/{second}")).Select(p => (int)p["Id"]));
            Assert.Null(Query<int?>(Ris, "select id from equipment where id = @id", new { id = (int)added["EntityId"] }));
        }

        [Fact]
        public void LotIsErasedRestoredAndNotEnteredWhileUnderGroupModification()
        {
            var client = Editor(NewUserId());
            var name = Unique("Institute");
            // The lot is entered at once with only its basic part, so version 1 is the one erased
            // below.
            var lotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })))["LotId"];
            Finish(client, lotId);

            // Erasing a whole lot needs a reason and is recorded as a new commit, number 2 in
            // state 6, which still carries the basic part.
            var erased = Ok(client.PostAsync("api/OrganizationLot/EraseModification", Json(new { LotId = lotId, Reason = "closed" })));
            Assert.Equal((6, 2, name), ((int)erased["State"], (int)erased["Number"], (string)erased["OrganizationBasicPart"]["Entity"]["Name"]));
            // Reverting the erase adds commit number 3 in state 3 instead of removing commit 2.
            var restored = Ok(client.PostAsync("api/OrganizationLot/RevertEraseModification", Json(new { LotId = lotId, Reason = "reopened" })));
            Assert.Equal((3, 3), ((int)restored["State"], (int)restored["Number"]));

            // A group modification for the lot lets StartModificationErase open commit 4 in state
            // 7, tied to that group modification's Id.
            var groupModificationId = (int)Ok(client.PostAsync("api/GroupModification", Json(new { LotId = lotId, Type = "ScientificOrganization" })))["Id"];
            var erasing = Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModificationErase/{groupModificationId}", null));
            Assert.Equal((7, groupModificationId), ((int)erasing["State"], (int)erasing["GroupModificationId"]));
            // While that commit is open it cannot be finished directly, and no second modification
            // can start.
            Assert.Equal("Lot_CommitIsUnderGroupModification", Error(client.PostAsync("api/OrganizationLot/FinishModification", Json(new { LotId = lotId })).Result));
            Assert.Equal("Lot_CommitAlreadyHasModification", Error(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null).Result));
            Ok(client.PostAsync($"api/OrganizationLot/{lotId}/CancelModification", null));

            var commits = Ok(client.GetAsync($"api/OrganizationLot/{lotId}/Commits"));
            // After cancelling commit 4, the list is newest first: the current commit 3 in state
            // 3, then 2 and 1 in state 5.
            Assert.Equal(new[] { (3, 3), (5, 2), (5, 1) }, commits.Select(c => ((int)c["State"], (int)c["Number"])));
        }

        [Fact]
        public void StudyProgrammesFollowIntoTheDissertationsRegister()
        {
            var client = Editor(NewUserId());
            var name = Unique("University");
            // Each lookup takes the lowest id for its code or alias; the master qualification is
            // checked later by its name in RAS.
            var areaId = Query<int>(Ris, "select min(id) from researcharea where code = '4.2'");
            var languageId = Query<int>(Ris, "select min(id) from language where code = 'bg'");
            var qualificationId = Query<int>(Ris, "select min(id) from educationalqualification where alias = 'master'");
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })));
            int lotId = (int)created["LotId"], first = (int)created["Id"];
            var area = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{first}", Json(new { ResearchAreaId = areaId, IsAccredited = true, IsActive = true })));
            // Posting the same research area a second time in one commit is refused.
            Assert.Equal("AccreditedResearchArea_SelectedOrMissingResearchArea", Error(client.PostAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{first}", Json(new { ResearchAreaId = areaId })).Result));
            // The programme is kept in one anonymous object so its fields can be reused; this
            // first post has no languages and is refused with OrganizationSpeciality_NoLanguage.
            var programme = new { Name = "Chemistry", ResearchAreaId = areaId, EducationalQualificationId = qualificationId, Duration = 2.5m, IsActive = true, CodeMON = "4021",
                OrganizationSpecialityAccreditedDates = new[] { new { FromDate = "2020-09-01", ToDate = "2026-09-01" } } };
            Assert.Equal("OrganizationSpeciality_NoLanguage", Error(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{first}", Json(programme)).Result));
            // The same fields plus one language are accepted.
            var speciality = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{first}",
                Json(new { programme.Name, programme.ResearchAreaId, programme.EducationalQualificationId, programme.Duration, programme.IsActive, programme.CodeMON, programme.OrganizationSpecialityAccreditedDates,
                    OrganizationSpecialityLanguages = new[] { new { LanguageId = languageId } } })));
            // An accredited area that a speciality uses cannot be erased.
            Assert.Equal("AccreditedResearchArea_IsSelectedInSpeciality", Error(client.PostAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{(int)area["Id"]}/Erase", null).Result));
            Finish(client, lotId);

            // The RAS speciality row is keyed by the part Id from the create answer, not by its
            // EntityId.
            var specialityId = (int)speciality["Id"];
            var stored = Query<dynamic>(Ras, @"select s.name, s.institutionid, s.duration, s._acadspecialityid, r.code, q.name as qualification, d.todate
                from speciality s join researcharea r on r.id = s.researchareaid join educationalqualification q on q.id = s.educationalqualificationid
                join specialityaccrediteddate d on d.specialityid = s.id where s.id = @specialityId", new { specialityId });
            // CodeMON "4021" is stored as the bigint 4021 in _acadspecialityid, and the
            // accreditation's end date becomes todate.
            Assert.Equal(("Chemistry", lotId, 2.5m, 4021L, "4.2", "Магистър", new DateTime(2026, 9, 1)),
                ((string)stored.name, (int)stored.institutionid, (decimal)stored.duration, (long)stored._acadspecialityid, (string)stored.code, (string)stored.qualification, (DateTime)stored.todate));

            var second = (int)Ok(client.PostAsync($"api/OrganizationLot/{lotId}/StartModification", null))["Id"];
            var partId = (int)Ok(client.GetAsync($"api/OrganizationCommit/OrganizationSpeciality/{second}"))[0]["Id"];
            var copy = Ok(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{partId}/StartModification", null));
            // The PUT sends no CodeMON and no accredited dates, only a new name and a duration of
            // 3 instead of 2.5.
            Ok(client.PutAsync($"api/OrganizationCommit/OrganizationSpeciality/{partId}", Json(new { Id = (int)copy["EntityId"], Name = programme.Name + " renamed", programme.ResearchAreaId, programme.EducationalQualificationId,
                Duration = 3m, programme.IsActive, OrganizationSpecialityLanguages = new[] { new { LanguageId = languageId } } })));
            // Comparison is asked with the qualification alias as a query parameter; m_Item1 is
            // the new value and m_Item2 the entered one.
            var differences = Ok(client.GetAsync($"api/ComparePart/OrganizationSpeciality/{partId}?edQualification=master"));
            Assert.Contains(differences, d => (string)d["Key"] == "Duration" && (decimal)d["Value"]["m_Item1"] == 3m && (decimal)d["Value"]["m_Item2"] == 2.5m);
            Assert.Contains(differences, d => (string)d["Key"] == "Name" && (string)d["Value"]["m_Item1"] == programme.Name + " renamed");
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{partId}/CancelModification", null));
            // A RAS assignment position that refers to the speciality blocks its erase; the row is
            // deleted again right after the check.
            var position = Query<int>(Ras, "insert into assignmentpositionspeciality (specialityid) values (@specialityId) returning id", new { specialityId });
            Assert.Equal("Speciality_IsSelectedInRas", Error(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{partId}/Erase", null).Result));
            // The delete goes through Query<int> with returning id so the single-row helper can
            // run it.
            Query<int>(Ras, "delete from assignmentpositionspeciality where id = @position returning id", new { position });
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{partId}/Erase", null));
            Finish(client, lotId);
            // Once the erase is finished the RAS speciality row is removed.
            Assert.Null(Query<int?>(Ras, "select id from speciality where id = @specialityId", new { specialityId }));
        }

        [Fact]
        public void PublicUserWorksOnlyOnLinkedLotsAndEntersNothing()
        {
            var admin = Editor(NewUserId());
            var name = Unique("Institute");
            // Two lots with names sharing the same unique prefix, so a name filter would match
            // both.
            var linked = (int)Ok(admin.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })))["LotId"];
            var other = (int)Ok(admin.PostAsync("api/OrganizationLot", Json(new { Name = name + " other", NameAlt = name, IsActive = true })))["LotId"];
            Finish(admin, linked);
            Finish(admin, other);
            var userId = NewUserId();
            // The new user is linked to only the first lot.
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = linked, LotType = "ScientificOrganization" })));

            // This client has only read permission, with no edit.
            var representative = TestServer.As("rasUser", userId, "registerRnd#read");
            Assert.Single(Ok(representative.GetAsync($"api/OrganizationLot/{linked}/Commits")));
            // The nomenclature search matches both names but returns only the linked lot.
            Assert.Equal(new[] { linked }, Ok(representative.GetAsync($"api/OrganizationCommitNomenclature?textFilter={name}")).Select(c => (int)c["LotId"]));
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(representative.GetAsync($"api/OrganizationLot/{other}/Commits").Result));
            // This user cannot create a lot and is refused with GroupModification_Required.
            Assert.Equal("GroupModification_Required", Error(representative.PostAsync("api/OrganizationLot", Json(new { Name = name })).Result));
            // Starting a modification on the linked lot is allowed, but finishing it needs general
            // permissions this user lacks.
            Ok(representative.PostAsync($"api/OrganizationLot/{linked}/StartModification", null));
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(representative.PostAsync("api/OrganizationLot/FinishModification", Json(new { LotId = linked })).Result));
        }

        [Fact]
        public void ListsAroundTheOrganisationShowItsUnitsAndScientists()
        {
            TestServer.StandIns();
            var client = Editor(NewUserId());
            var name = Unique("University");
            var parent = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })));
            int parentLot = (int)parent["LotId"], parentCommit = (int)parent["Id"];
            // Passing the parent's LotId makes this lot a faculty of the parent; after both are
            // entered, RAS shows it through parentid.
            var facultyLot = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name + " faculty", NameAlt = name, IsActive = true, OrganizationLotId = parentLot })))["LotId"];
            Finish(client, parentLot);
            Finish(client, facultyLot);

            // The subordinate list is asked by the parent's commit id, while the nomenclature
            // filter takes the parent's lot id.
            Assert.Equal(new[] { facultyLot }, Ok(client.GetAsync($"api/OrganizationSubordinate/{parentCommit}")).Select(c => (int)c["LotId"]));
            Assert.Equal(new[] { facultyLot }, Ok(client.GetAsync($"api/OrganizationCommitNomenclature?isGetAllOrganizations=false&parentLotId={parentLot}")).Select(c => (int)c["LotId"]));
            Assert.Equal(parentLot, Query<int?>(Ras, "select parentid from institution where id = @facultyLot", new { facultyLot }));
            // The lot's Number from the create answer leads back, through GetIdsByNumber, to the
            // parent's first commit id.
            var number = (int)parent["Lot"]["Number"];
            Assert.Contains(Ok(client.GetAsync("api/Organization/Nomenclature/OrganizationLot")), l => (int)l["number"] == number && (string)l["name"] == name);
            Assert.Equal(parentCommit, (int)Ok(client.GetAsync($"api/OrganizationCommit/GetIdsByNumber/{number}"))["CommitId"]);
            // Filtering by the shared name with ShowOnlyFaculties leaves only the faculty, so
            // total_count is 1.
            var faculties = Ok(client.PostAsync("api/OrganizationCommit/Actual/Filtered", Json(new { OrganizationName = name, ShowOnlyFaculties = true, Limit = 10 })));
            Assert.Equal((1, facultyLot), ((int)faculties["total_count"], (int)faculties["data"][0]["Lot"]["Id"]));
            // Entries without {0} get "/{0}" added, so the commit id ends those paths; the
            // consortium path already has it in the middle.
            foreach (var list in new[] { "OrganizationProject", "OrganizationProjectPartner", "OrganizationPurpose", "OrganizationComplex/{0}/OrganizationConsoritumMembers" })
                Assert.Empty(Ok(client.GetAsync("api/" + string.Format(list.Contains("{0}") ? list : list + "/{0}", parentCommit))));
            // A client with edit permission but without read gets a general-permissions error on
            // these two lists.
            foreach (var list in new[] { "OrganizationPurpose", "OrganizationScientist" })
                Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", NewUserId(), "registerRnd#edit").GetAsync($"api/{list}/{parentCommit}").Result));

            // Two persons of the RAS register's tables holding positions at the entered organisation:
            // the RAS stand-in lists them, the program's report counts them.
            string first = Unique("Ivan"), second = Unique("Maria");
            // Person returns one id per person made; the second is given the rank docent and both
            // are placed at the parent lot.
            var lots = new[] { RasRegister.Person(first, "Petrov", institutionId: parentLot), RasRegister.Person(second, "Ivanova", institutionId: parentLot, rank: "docent") };
            // Both sides are sorted, because the list order is not fixed.
            Assert.Equal(new[] { first + " Petrov", second + " Ivanova" }.OrderBy(n => n), Ok(client.GetAsync($"api/OrganizationScientist/{parentCommit}")).Select(p => (string)p["Name"]).OrderBy(n => n));
            Assert.Equal(new[] { lots[0] }, Ok(client.GetAsync($"api/ScientistCommitNomenclature?textFilter={first}")).Select(p => (int)p["Id"]));
            // The public scientist search runs without a user and is filtered by the parent's lot
            // id.
            var found = Ok(TestServer.Anonymous().PostAsync("api/Public/Search/Scientist", Json(new { OrganizationLotId = parentLot, Limit = 10 })));
            Assert.Equal(lots.OrderBy(l => l), found["Result"].Select(p => (int)p["LotId"]).OrderBy(l => l));
            // The report may hold rows for other lots, so Single picks the parent's row; it counts
            // 2 scientists, 1 professor and 1 docent.
            var row = Ok(client.PostAsync("api/Report/Scientist", Json(new { ScientistReportOrderEnum = 1, OrganizationLotIds = new[] { parentLot } }))).Single(r => (int)r["OrganizationLotId"] == parentLot);
            Assert.Equal((2, 1, 1), ((int)row["ScientistCount"], (int)row["ScientistProfessorCount"], (int)row["ScientistDocentCount"]));
            // Without the order field the report still counts both persons.
            Assert.Equal(2, (int)Ok(client.PostAsync("api/Report/Scientist", Json(new { OrganizationLotIds = new[] { parentLot } }))).Single(r => (int)r["OrganizationLotId"] == parentLot)["ScientistCount"]);
        }

        [Fact]
        public void ImportedLotShowsItsEmsDocumentAndDeletingItRemovesItsRowsAndCaseLink()
        {
            TestServer.StandIns();
            var client = Editor(EmsUser(out _));
            var number = Unique("RND");
            // The EMS document is made as a registered case, so an import can link the new lot to
            // it.
            var docId = Query<int>(Ems, @"insert into doc (doctypeid, registrationnumber, regdate, iscase, isregistered, issigned)
                                          values (1, @number, now(), true, true, false) returning id", new { number });
            // Importing the document creates an organisation lot; the answer gives only the commit
            // id, so the lot id is read from RIS.
            var imported = Ok(client.PostAsync("api/EmsApplication/Import", Json(new { DocId = docId, LegalEntityBasic = new { LotType = "Organization", Name = Unique("Institute"), NameAlt = "Institute" } })));
            var commitId = (int)imported["LotInformation"]["CommitId"];
            var lotId = Query<int>(Ris, "select lotid from organizationcommit where id = @commitId", new { commitId });
            var equipment = (int)Ok(client.PostAsync($"api/OrganizationCommit/Equipment/{commitId}", Json(new { Name = "Laser", Year = 2020 })))["EntityId"];
            // The lot's commit shows the link back to the case through its registration number.
            Assert.Equal(number, (string)Ok(client.GetAsync($"api/OrganizationLot/{lotId}/Commits"))[0]["ApplicationCaseLink"]["Doc"]["RegistrationNumber"]);

            // Deleting the lot answers 204 with no body, so the status is checked directly instead
            // of going through Ok.
            Assert.Equal(HttpStatusCode.NoContent, client.DeleteAsync($"api/OrganizationLot/{lotId}").Result.StatusCode);
            // The four counts are added together, so any row left in the lot, its commits, its
            // equipment or its workflow notes makes the sum above 0.
            Assert.Equal(0, Query<int>(Ris, @"select (select count(*) from organizationlot where id = @lotId) + (select count(*) from organizationcommit where lotid = @lotId)
                + (select count(*) from equipment where id = @equipment) + (select count(*) from actionworkflow where organizationlotid = @lotId)",
                new { lotId, equipment }));
            // The case link in EMS is removed as well.
            Assert.Equal(0, Query<int>(Ems, "select count(*) from doccaselink where caseid = @docId", new { docId }));
        }

        /// <summary>
        /// The usual editing client: an emsUser role with both read and edit register permissions.
        /// </summary>
        private static HttpClient Editor(int userId) => TestServer.As("emsUser", userId, "registerRnd#read", "registerRnd#edit");

        /// <summary>
        /// Any answer that is not a success fails the test through Ok, so every call to this helper
        /// also checks that the version was entered.
        /// </summary>
        private static void Finish(HttpClient client, int lotId) =>
            Ok(client.PostAsync("api/OrganizationLot/FinishModification", Json(new { LotId = lotId })));

        private static HttpContent Json(object value) => TestServer.Json(value);

        /// <summary>
        /// A space and the first 10 hex digits of a new GUID are added, as in "Institute
        /// 3f2a9c01be", so each run's names do not clash with earlier rows.
        /// </summary>
        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static int NewUserId()
        {
            // Next excludes its upper bound, so ids run from 1000000 to int.MaxValue - 1; they are
            // not checked against existing users.
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        /// <summary>A user of the EMS document system, where the register takes its users' names from.</summary>
        private static int EmsUser(out string userName)
        {
            // The space is replaced, as in "user.3f2a9c01be", giving a name with no spaces.
            userName = Unique("user").Replace(" ", ".");
            // The row is inserted with userid 0 and then updated so that userid equals the
            // generated id; the update's returning clause gives the single-row helper a value.
            var id = Query<int>(Ems, @"insert into ""user"" (userid, username, fullname, usertype, isactive, islocked)
                                       values (0, @userName, @userName, 'emsUser', true, false) returning id", new { userName });
            Query<int>(Ems, @"update ""user"" set userid = id where id = @id returning id", new { id });
            return id;
        }

        /// <summary>
        /// Dapper's QuerySingleOrDefault gives default(T) when there are no rows and throws when
        /// there is more than one, so checks for a missing row use int? to get null.
        /// </summary>
        private static T Query<T>(string database, string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        private static T[] QueryAll<T>(string database, string sql, object args)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.Query<T>(sql, args).ToArray();
        }

        /// <summary>The answer's body; the status and body are shown when it is no success.</summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(HttpResponseMessage response)
        {
            // The body is read first so that a wrong status shows both the code and the text in
            // the failure message.
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            // Only the first error's name is returned.
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }
    }
}
