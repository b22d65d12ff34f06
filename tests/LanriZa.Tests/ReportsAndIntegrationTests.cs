/*
 * Integration tests that drive the running web API through HTTP clients from TestServer and then
 * check the results directly in the ris, ems and ras PostgreSQL databases with Dapper. Each test
 * builds its own data, usually through CreateOrganization and EmsUser, and names it with Unique so
 * that later text filters and Single() calls find only that test's rows. Ok returns a successful
 * response's JSON body, and Error asserts a 400 response and returns the first domain error name.
 * Query and QueryAll open a fresh connection for each statement, so every step sees data committed
 * by the API before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Autofac;
using Dapper;
using LanriZa.Infrastructure.Jobs;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// Group modifications, representatives' lots, the e-mail jobs, reports and the links to outside
    /// systems.
    /// </summary>
    public class ReportsAndIntegrationTests
    {
        /// <summary>
        /// Connection strings for three databases on the same local server and port; the helpers
        /// below choose one per statement.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";
        private const string Ems = "Host=127.0.0.1;Port=5433;Database=ems;Username=postgres";
        private const string Ras = "Host=127.0.0.1;Port=5433;Database=ras;Username=postgres";
        /// <summary>
        /// Shared by every call to NewId, which locks on it before each use because Random is not
        /// thread-safe.
        /// </summary>
        private static readonly Random Random = new Random();

        [Fact]
        public void GroupModificationIsDeclaredReviewedDeclinedWithAnEmailAndDeleted()
        {
            // The unique suffix lets the name filters further down match only this organisation.
            var name = Unique("Group");
            var lotId = CreateOrganization(name);
            var repId = EmsUser("rndUser", out var repName);
            // The representative must be linked to the lot before it can create a group
            // modification for it; lot type 1 is the type used for every organisation link in this
            // class.
            Ok(TestServer.Admin().PostAsync("api/LotUser/link", Json(new { UserId = repId, LotId = lotId, LotType = 1 })));
            var rep = TestServer.As("rndUser", repId, "registerRnd#read", "registerRnd#edit");
            var admin = TestServer.Admin();

            // The new group modification's id is read from the "Id" property of the created object
            // and is used in all later routes.
            var id = (int)Ok(rep.PostAsync("api/GroupModification", Json(new { Type = 1, LotId = lotId })))["Id"];
            Ok(rep.PostAsync("api/GroupModification/addNote", Json(new { GroupModificationId = id, Note = "first note" })));
            var model = Ok(rep.GetAsync($"api/GroupModification/{id}"));
            // A single tuple comparison checks the lot, state 1, the first note and that the
            // creator's name is the EMS user name.
            Assert.Equal((lotId, 1, "first note", repName), ((int)model["LotId"], (int)model["State"], (string)model["Notes"][0]["Note"], (string)model["UserCreatedName"]));
            Assert.EndsWith(name, (string)model["Name"]);
            // The user is new and linked only to this lot, so the filtered list can hold exactly
            // one entry, and Count must be 1.
            var mine = Ok(rep.PostAsync("api/GroupModification/Filtered", Json(new { Offset = 0, Limit = 10, LotType = 1 })));
            Assert.Equal((id, lotId, 1), ((int)mine["List"].Single()["Id"], (int)mine["List"].Single()["LotId"], (int)mine["Count"]));

            // NewId formatted as D10 always gives ten digits, for example 1000000 becomes
            // "0001000000".
            var scientistLotId = (int)Ok(admin.PostAsync("api/ScientistLot", Json(new { Name = name, NameAlt = name, Uic = NewId().ToString("D10"), IsActive = true })))["LotId"];
            Ok(admin.PostAsync("api/ScientistLot/FinishModification", Json(new { LotId = scientistLotId })));
            var child = Json(new { Id = id, LotId = scientistLotId, LotType = 6, ParentLotId = lotId, ScientistJoinType = 1 });
            // Adding the scientist lot under the organisation creates a child commit, and its
            // CommitId must then appear as the group's only child modification.
            var childCommitId = (int)Ok(admin.PostAsync("api/GroupModification/addNewLot", child))["CommitId"];
            Assert.Equal(childCommitId, (int)Ok(rep.GetAsync($"api/GroupModification/{id}"))["ChildModifications"].Single()["CommitId"]);
            Assert.Equal(scientistLotId, (int)Ok(rep.GetAsync("api/GroupModificationNomenclature/Lot?LotType=6&Limit=5&TextFilter=" + Uri.EscapeDataString(name)))["Result"].Single()["LotId"]);
            // Adding the same scientist lot to the same group a second time must be refused with
            // this error name.
            Assert.Equal("Lot_CommitAlreadyInThisModification", Error(admin.PostAsync("api/GroupModification/addNewLot", Json(new { Id = id, LotId = scientistLotId, LotType = 6, ParentLotId = lotId, ScientistJoinType = 1 })).Result));
            // Deleting is refused while the group still holds an open child change, so
            // cancelAllChanges has to run first.
            Assert.Equal("GroupModification_ContainsUnfinishedChanges", Error(rep.DeleteAsync($"api/GroupModification/{id}").Result));
            Ok(rep.GetAsync($"api/GroupModification/{id}/cancelAllChanges"));
            Assert.Empty(Ok(rep.GetAsync($"api/GroupModification/{id}"))["ChildModifications"]);

            // Declare, review and decline must run in this order; after declining, the test
            // expects state 4 in the database.
            Ok(rep.GetAsync($"api/GroupModification/declareModification/{id}"));
            Ok(admin.GetAsync($"api/GroupModification/reviewModification/{id}"));
            Ok(admin.PutAsync($"api/GroupModification/declineModification/{id}", Json(new { Note = "missing data " + name })));
            Assert.Equal(4, Query<int>(Ris, "select state from groupmodification where id = @id", new { id }));
            // QuerySingleOrDefault expects at most one row, so the note text, which includes the
            // unique name, must occur in exactly one queued e-mail body.
            var email = Query<dynamic>(Ris, @"select e.subject, e.body, a.address, a.emailstatus from email e join emailaddressee a on a.emailid = e.id
                                              where e.body like @note", new { note = "%missing data " + name + "%" });
            // The decline e-mail is queued for the representative's address with status 1; the
            // sending job is not run in this test.
            Assert.Equal((repName + "@localhost", 1), ((string)email.address, (int)email.emailstatus));

            var lots = Ok(admin.GetAsync("api/GroupModificationNomenclature/Lot?LotType=1&Limit=5&TextFilter=" + Uri.EscapeDataString(name)));
            Assert.Equal(lotId, (int)lots["Result"].Single()["LotId"]);
            var users = Ok(admin.GetAsync("api/GroupModificationNomenclature/User?Limit=5&TextFilter=" + Uri.EscapeDataString(repName)));
            Assert.Equal(repId, (int)users["Result"].Single()["Id"]);
            // User 7 holds only registerRnd#edit, and that is not enough for either user list.
            foreach (var list in new[] { "User", "User/Expert" })
                Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", 7, "registerRnd#edit").GetAsync("api/GroupModificationNomenclature/" + list).Result));

            // Returning the group to draft is what allows it to be deleted afterwards.
            Ok(rep.GetAsync($"api/GroupModification/returnToDraft/{id}"));
            Ok(rep.DeleteAsync($"api/GroupModification/{id}"));
            Assert.Equal(0, Query<int>(Ris, "select count(*) from groupmodification where id = @id", new { id }));
            // Finishing with a held-back scientist moves it into a new draft group that carries the note.
            var next = (int)Ok(rep.PostAsync("api/GroupModification", Json(new { Type = 1, LotId = lotId })))["Id"];
            // A second draft group gets the same scientist lot, and its commit id is kept for the
            // flag change below.
            var held = (int)Ok(admin.PostAsync("api/GroupModification/addNewLot", Json(new { Id = next, LotId = scientistLotId, LotType = 6, ParentLotId = lotId, ScientistJoinType = 1 })))["CommitId"];
            // The flag call answers 204 with no body, so its status code is checked directly
            // instead of going through Ok.
            Assert.Equal(HttpStatusCode.NoContent, admin.GetAsync($"api/ScientistCommit/{held}/ChangeNotForCommitFlag?flag=true").Result.StatusCode);
            Ok(rep.GetAsync($"api/GroupModification/declareModification/{next}"));
            Ok(admin.GetAsync($"api/GroupModification/reviewModification/{next}"));
            // Finishing passes a NotForCommitNote, which the following assertion looks up by its
            // unique text.
            Ok(admin.PostAsync("api/GroupModification/finishModification", Json(new { Id = next, CommitDate = DateTime.Today, NotForCommitNote = "later " + name })));
            // The held-back commit and the note must end up under the same group modification id,
            // which is the group the finish created.
            Assert.Equal(Query<int>(Ris, "select groupmodificationid from scientistcommit where id = @held", new { held }),
                Query<int>(Ris, "select groupmodificationid from groupmodificationnote where note = @note", new { note = "later " + name }));
        }

        [Fact]
        public void RepresentativeSeesLinkedLotsAndItsAccess()
        {
            var name = Unique("Represented");
            var lotId = CreateOrganization(name);
            var repId = EmsUser("rndUser", out var repName);
            var admin = TestServer.Admin();
            var rep = TestServer.As("rndUser", repId, "registerRnd#read", "registerRnd#edit");
            var link = Json(new { UserId = repId, LotId = lotId, LotType = 1 });

            // Before any link the representative has no organisation lots, so the flag is false.
            Assert.False((bool)Ok(rep.GetAsync("api/RepresentativeLotsAccess"))["OrganizationLots"]);
            Ok(admin.PostAsync("api/LotUser/link", link));
            // A second link of the same user and lot is refused.
            Assert.Equal("AuthorizedRepresentative_UserAndLotAreInRelationship", Error(admin.PostAsync("api/LotUser/link", Json(new { UserId = repId, LotId = lotId, LotType = 1 })).Result));

            var lots = Ok(admin.GetAsync($"api/LotUser/User/{repId}"));
            // The listed name is expected to be the organisation name followed by a single
            // trailing space.
            Assert.Equal((lotId, name + " "), ((int)lots["Organization"].Single()["LotId"], (string)lots["Organization"].Single()["Name"]));
            Assert.Equal(repId, (int)Ok(admin.GetAsync($"api/LotUser/Lot/{lotId}?lotType=1")).Single()["UserId"]);
            // The filter is sent in upper case, so the match must ignore case; the result must
            // hold exactly the properties LotId, CommitId and Name, in that order.
            var selected = (JObject)Ok(admin.GetAsync("api/LotUser/NomenclatureSelect/Lot?lotType=1&textFilter=" + Uri.EscapeDataString(name.ToUpperInvariant()))).Single();
            Assert.Equal(new[] { "LotId", "CommitId", "Name" }, selected.Properties().Select(p => p.Name));
            Assert.Equal(lotId, (int)selected["LotId"]);
            var access = Ok(rep.GetAsync("api/RepresentativeLotsAccess"));
            // Only an organisation lot is linked, so organisation access is true and scientist
            // access stays false.
            Assert.Equal((true, false), ((bool)access["OrganizationLots"], (bool)access["ScientistLots"]));
            Assert.Contains(Ok(rep.GetAsync("api/User/LotsPreview")), l => (int)l["LotId"] == lotId);

            // After unlinking, the user's organisation list is empty again.
            Ok(admin.PostAsync("api/LotUser/unlink", Json(new { UserId = repId, LotId = lotId, LotType = 1 })));
            Assert.Empty(Ok(admin.GetAsync($"api/LotUser/User/{repId}"))["Organization"]);
        }

        [Fact]
        public void EmailJobsQueueRemindersAndSendPendingMailThroughSmtp()
        {
            // StandIns may return null; the mail folder further down then falls back to a fixed
            // folder in the temp path.
            var servers = TestServer.StandIns();
            var lotId = CreateOrganization(Unique("Reminded"));
            var repId = EmsUser("rndUser", out var repName);
            Ok(TestServer.Admin().PostAsync("api/LotUser/link", Json(new { UserId = repId, LotId = lotId, LotType = 1 })));
            var id = (int)Ok(TestServer.As("rndUser", repId, "registerRnd#edit").PostAsync("api/GroupModification", Json(new { Type = 1, LotId = lotId })))["Id"];
            // The update ends with "returning id" because Query reads a single result; it moves
            // the group's initial date 31 days into the past before the reminder job runs.
            Query<int>(Ris, "update groupmodification set initialdate = now() - interval '31 days' where id = @id returning id", new { id });

            // Builds the application's own container and keys every registered IJob by its Name;
            // ToDictionary throws if two jobs share a name.
            var jobs = Program.BuildContainer().Resolve<System.Collections.Generic.IEnumerable<IJob>>().ToDictionary(j => j.Name);
            jobs["EmailGroupModificationsJob"].Action();
            var address = repName + "@localhost";
            // The reminder job must queue exactly one e-mail with status 1 for the
            // representative's address.
            Assert.Equal(1, Query<int>(Ris, "select count(*) from emailaddressee where address = @address and emailstatus = 1", new { address }));

            // A run sends a batch of pending mail; others' mail may come first.
            for (var run = 0; run < 10 && Query<int>(Ris, "select count(*) from emailaddressee where address = @address and emailstatus = 1", new { address }) > 0; run++)
                jobs["EmailsJob"].Action();
            // After sending, the addressee row has status 2 and a sent date.
            Assert.NotNull(Query<DateTime?>(Ris, "select sentdate from emailaddressee where address = @address and emailstatus = 2", new { address }));
            var folder = servers?.MailFolder ?? Path.Combine(Path.GetTempPath(), "lanriza-stand-ins", "mail");
            Assert.Contains(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains(address));
        }

        [Fact]
        public void EvaluationReportGoesFromDraftToPublishedAndLocksItsDepartment()
        {
            var name = Unique("Evaluated");
            var lotId = CreateOrganization(name);
            var repId = EmsUser("rndUser", out _);
            var admin = TestServer.Admin();
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = repId, LotId = lotId, LotType = 1 })));
            // This client is created without permission names, unlike the representative clients
            // in the other tests.
            var rep = TestServer.As("rndUser", repId);
            // Both reports use the lowest research area id, so both are written to the same
            // worksheet of the export.
            var areaId = Query<int>(Ris, "select min(id) from researcharea");

            var departmentId = (int)Ok(rep.PostAsync("api/OrganizationDepartment", Json(new { Name = "Dept " + name, OrganizationLotId = lotId })))["Id"];
            Assert.Equal(departmentId, (int)Ok(rep.GetAsync($"api/OrganizationDepartment/{lotId}")).Single()["Id"]);
            var id = (int)Ok(rep.PostAsync("api/evaluationReport", Json(new { OrganizationLotId = lotId, DepartmentId = departmentId, ScienceAreaId = areaId, Year = 2025 })))["Id"];
            var report = Ok(rep.GetAsync($"api/evaluationReport/{id}"));
            // The new report carries one index for each row of evaluationindextype, and its basic
            // data names the organisation.
            Assert.Equal((name, Query<int>(Ris, "select count(*) from evaluationindextype")), ((string)report["Basic"]["Organization"]["Name"], report["Indexes"].Count()));
            var index = report["Indexes"][0];
            // Index i gets the value 12.5 + i, so the first index becomes 12.5, which the next
            // line reads back from the database.
            Ok(rep.PutAsync("api/evaluationReport/indexes", Json(report["Indexes"].Select((x, i) => new { Id = (int)x["Id"], EvaluationReportId = id, TypeId = (int)x["TypeId"], Value = 12.5 + i }))));
            Assert.Equal(12.5, Query<double>(Ris, "select value from evaluationindex where id = @id", new { id = (int)index["Id"] }));

            // The representative can make the first step to state 2 but is refused the next one;
            // the admin then makes two more steps, reaching state 5.
            Assert.Equal(2, (int)Ok(rep.PutAsync($"api/evaluationReport/setNextStatus/{id}", null))["State"]);
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(rep.PutAsync($"api/evaluationReport/setNextStatus/{id}", null).Result));
            Ok(admin.PutAsync($"api/evaluationReport/setNextStatus/{id}", null));
            Assert.Equal(5, (int)Ok(admin.PutAsync($"api/evaluationReport/setNextStatus/{id}", null))["State"]);
            var found = Ok(admin.PostAsync("api/evaluationReport/filtered", Json(new { OrganizationName = name, Limit = 10 })));
            Assert.Equal(id, (int)found["Items"].Single()["Id"]);
            // Maps an index code to the value it was given in the first report: an index at
            // position 0 has 12.5, at position 1 has 13.5; if no index has the code, FindIndex
            // returns -1 and the value is 11.5.
            double ValueOf(string code) => 12.5 + report["Indexes"].ToList().FindIndex(x => (string)x["Type"]["Code"] == code);

            // A second report of the same area, with values of its own: each row's values stand
            // under their own headings, the indexes in the order they were created.
            var secondDepartment = (int)Ok(rep.PostAsync("api/OrganizationDepartment", Json(new { Name = "Second " + name, OrganizationLotId = lotId })))["Id"];
            var second = (int)Ok(rep.PostAsync("api/evaluationReport", Json(new { OrganizationLotId = lotId, DepartmentId = secondDepartment, ScienceAreaId = areaId, Year = 2025 })))["Id"];
            // The second report's indexes get 500 - i, so its values differ from the first
            // report's in every column.
            Ok(rep.PutAsync("api/evaluationReport/indexes", Json(Ok(rep.GetAsync($"api/evaluationReport/{second}"))["Indexes"]
                .Select((x, i) => new { Id = (int)x["Id"], EvaluationReportId = second, TypeId = (int)x["TypeId"], Value = 500.0 - i }))));
            var export = admin.PostAsync("api/evaluationReport/Export", Json(new { OrganizationName = name })).Result;
            var areaName = Query<string>(Ris, "select name from researcharea where id = @areaId", new { areaId });
            // Picks the only worksheet whose cell A2 ends with the area name; Single throws if
            // none or several match.
            var sheet = new OfficeOpenXml.ExcelPackage(export.Content.ReadAsStreamAsync().Result).Workbook.Worksheets.Single(w => w.Cells[2, 1].Text.EndsWith(areaName));
            // The two reports fill rows 8 and 9 in either order, so the row holding the first
            // department is found first.
            var first = sheet.Cells[8, 2].Text == "Dept " + name ? 8 : 9;
            // Column 2 holds the department, columns 4 and 5 the values of indexes "a" and "b",
            // column 6 the third index's value 14.5 (12.5 + 2), and column 7 that value divided by
            // the value of "a".
            Assert.Equal(("Dept " + name, ValueOf("a"), ValueOf("b"), 14.5, 14.5 / ValueOf("a")),
                (sheet.Cells[first, 2].Text, (double)sheet.Cells[first, 4].Value, (double)sheet.Cells[first, 5].Value, (double)sheet.Cells[first, 6].Value, (double)sheet.Cells[first, 7].Value));
            // Export columns whose values are computed rather than stored index values; they are
            // left out of the comparison below.
            var formulas = new[] { 7, 9, 11, 13, 16, 18, 22, 23, 25, 27, 29, 31, 33, 35, 37, 38, 40, 42, 44, 45, 46 };
            // Rows 8 and 9 belong to the two reports, since 17 - first is the other of the two
            // rows.
            foreach (var (row, reportId) in new[] { (first, id), (17 - first, second) })
                Assert.Equal(QueryAll<double>(Ris, "select value from evaluationindex where evaluationreportid = @reportId order by id offset 2 limit 20", new { reportId }),
                    Enumerable.Range(6, 41).Except(formulas).Select(column => (double)sheet.Cells[row, column].Value));
            // Once the report is published, its department can no longer be renamed.
            Assert.Equal("EvaluationReport_CannotUpdateDepartmentInPublishedReport",
                Error(rep.PutAsync("api/OrganizationDepartment", Json(new { Id = departmentId, Name = "renamed", OrganizationLotId = lotId })).Result));
        }

        [Fact]
        public void IndicatorReportIsCreatedUpdatedPublishedAndDeleted()
        {
            var admin = TestServer.Admin();
            var draft = Ok(admin.GetAsync("api/indicatorReport/create"));
            // The draft has one indicator for each row of indicatortype.
            Assert.Equal(Query<int>(Ris, "select count(*) from indicatortype"), draft["Indicators"].Count());
            ((JObject)draft["Indicators"][0])["Value"] = 1.23456;
            var created = Ok(admin.PostAsync("api/indicatorReport", Json(draft)));
            int id = (int)created["Id"], first = (int)created["Indicators"][0]["Id"];
            // On create the stored value comes back rounded to three decimals: 1.23456 becomes
            // 1.235.
            Assert.Equal(1.235, (double)created["Indicators"][0]["Value"]);

            created["Year"] = 2024;
            created["Indicators"][0]["Value"] = 7;
            created["Indicators"][1]["Value"] = 1.23456;
            // The update sends the created object back with its ids, so existing indicator rows
            // are changed rather than new ones added.
            Ok(admin.PutAsync($"api/indicatorReport/{id}", Json(created)));
            // Dapper maps the two columns into the value tuple in order, giving year 2024 and
            // value 7.0.
            Assert.Equal((2024, 7.0), Query<(int, double)>(Ris, "select r.year, i.value from indicatorreport r join indicator i on i.indicatorreportid = r.id where i.id = @first", new { first }));
            Assert.Equal(2, (int)Ok(admin.PutAsync($"api/indicatorReport/setNextStatus/{id}", null))["State"]);
            // On update the same input 1.23456 is kept unrounded, unlike on create.
            Assert.Equal(1.23456, Query<double>(Ris, "select value from indicator where id = @second", new { second = (int)created["Indicators"][1]["Id"] }));
            var list = Ok(admin.PostAsync("api/indicatorReport/filtered", Json(new { Limit = 1000 })));
            Assert.Contains(list["List"], r => (int)r["Id"] == id);
            // setPreviousStatus returns the report to state 1, after which it can be deleted.
            Assert.Equal(1, (int)Ok(admin.PutAsync($"api/indicatorReport/setPreviousStatus/{id}", null))["State"]);
            Ok(admin.DeleteAsync($"api/indicatorReport/{id}"));
            Assert.Equal(0, Query<int>(Ris, "select count(*) from indicatorreport where id = @id", new { id }));
        }

        [Fact]
        public void EmsApplicationIsImportedAsANewOrganisationWithItsRepresentative()
        {
            var servers = TestServer.StandIns(); // the EMS stand-in answers the document routes
            var name = Unique("Imported");
            // Spaces are turned into dots so the unique text forms a usable e-mail address.
            var email = Unique("rep").Replace(" ", ".") + "@localhost";
            var docTypeId = Query<int>(Ems, "select min(id) from doctype");
            // The EMS document uses the unique name as its subject, which the fromEms answer is
            // checked against below.
            var docId = Query<int>(Ems, "insert into doc (doctypeid, docsubject, iscase, isregistered, issigned) values (@docTypeId, @name, true, true, true) returning id", new { docTypeId, name });
            // The structured data holds the legal entity and one authorised representative whose
            // e-mail is the unique address above.
            var data = new JObject
            {
                ["LegalEntityBasic"] = new JObject { ["LotType"] = 1, ["Name"] = name, ["NameAlt"] = name, ["Uic"] = "121000001" },
                ["AuthorizedRepresentatives"] = new JArray(new JObject { ["State"] = 1, ["LotType"] = 1, ["FullName"] = "Rep " + name, ["Email"] = email, ["Phone"] = "0888" })
            };
            // The JSON is stored as text in the document's structured data; "returning docid"
            // gives Query a single result to read.
            Query<int>(Ems, "insert into electronicdocument (docid, structureddata) values (@docId, @data) returning docid", new { docId, data = data.ToString() });
            var admin = TestServer.Admin();

            // fromEms returns both the application's structured data and the EMS document.
            var fromEms = Ok(admin.GetAsync($"api/EmsApplication/fromEms/{docId}"));
            Assert.Equal((name, name), ((string)fromEms["EmsApp"]["StructuredData"]["LegalEntityBasic"]["Name"], (string)fromEms["EmsDoc"]["DocSubject"]));
            // Importing the structured data creates the organisation lot, the case link and the
            // representative from the sent JSON.
            var details = Ok(admin.PostAsync("api/EmsApplication/Import", Json(fromEms["EmsApp"]["StructuredData"])));
            var caseId = (int)details["ApplicationCaseLink"]["Id"];
            Assert.Equal(name, (string)details["LotInformation"]["BasicPartName"]);
            // The EMS document's case link must point to the new case id.
            Assert.Equal(caseId, Query<int>(Ems, "select registerentryid from doccaselink where caseid = @docId", new { docId }));
            var lotId = Query<int>(Ris, "select lotid from organizationcommit where id = @id", new { id = (int)details["LotInformation"]["CommitId"] });
            // The representative is matched to its new EMS user by the unique e-mail and must be
            // linked to the imported lot.
            var repId = Query<int>(Ems, @"select id from ""user"" where email = @email", new { email });
            Assert.Equal(repId, Query<int>(Ris, "select userid from organizationlotuser where lotid = @lotId", new { lotId }));
            // Importing the same data again is refused with a duplicate-document error.
            Assert.Equal("System_Ems_CannotInsertDuplicateDoc", Error(admin.PostAsync("api/EmsApplication/Import", Json(fromEms["EmsApp"]["StructuredData"])).Result));

            var found = Ok(admin.PostAsync("api/EmsApplication/Filtered", Json(new { lotId, Limit = 10 })));
            Assert.Equal(caseId, (int)found["requests"].Single()["Id"]);
            // The same lot filtered with lot type 6 returns no requests.
            Assert.Empty(Ok(admin.PostAsync("api/EmsApplication/Filtered", Json(new { lotId, LotType = 6, Limit = 10 })))["requests"]);
            var shown = Ok(admin.GetAsync($"api/ApplicationDetails/{caseId}"));
            Assert.Equal((name, docId), ((string)shown["LotInformation"]["BasicPartName"], (int)shown["EmsDoc"]["DocId"]));
            // Opening the details writes exactly one action record whose note is a fixed text
            // ending with the case id.
            Assert.Equal(1, Query<int>(Ris, "select count(*) from actionworkflow where note = @note", new { note = $"ApplicationDetails:Get: Преглед на заявление с ел. подпис с id: {caseId}" }));

            // Unlinking removes the lot, the case link and the EMS case link, so all three counts
            // drop to 0.
            Ok(admin.PutAsync($"api/ApplicationDetails/{caseId}/UnlinkDoc", null));
            Assert.Equal((0, 0, 0), (Query<int>(Ris, "select count(*) from organizationlot where id = @lotId", new { lotId }),
                Query<int>(Ris, "select count(*) from applicationcaselink where id = @caseId", new { caseId }),
                Query<int>(Ems, "select count(*) from doccaselink where caseid = @docId", new { docId })));
        }

        [Fact]
        public void OrganisationIsExportedAndImportedChangedIntoAGroupModification()
        {
            var name = Unique("Exported");
            var lotId = CreateOrganization(name);
            var admin = TestServer.Admin();
            // The export is edited in place and uploaded twice below, so it is kept as a JObject.
            var exported = (JObject)Ok(admin.GetAsync($"api/Application/OrganizationExport/{lotId}"));
            Assert.Equal(name, (string)exported["OrganizationDto"]["OrganizationBasic"]["Name"]);

            var groupId = (int)Ok(admin.PostAsync("api/GroupModification", Json(new { Type = 1, LotId = lotId })))["Id"];
            exported["OrganizationDto"]["OrganizationBasic"]["Name"] = name + " imported";
            // The imported copy gets a new name and state 3; after finishing, the commit with
            // state 3 is the one expected to hold that name.
            exported["OrganizationDto"]["OrganizationBasic"]["State"] = 3;
            // The JSON is sent as a multipart form field named "file" with a file name, as an
            // uploaded file would be.
            var upload = new MultipartFormDataContent { { new StringContent(exported.ToString()), "file", "organization.json" } };
            // A successful import answers with an empty array.
            Assert.Empty(Ok(admin.PostAsync($"api/Application/OrganizationImport?groupModificationId={groupId}", upload)));
            Assert.Equal(name + " imported", Query<string>(Ris, @"select b.name from organizationcommit c join organizationbasicpart p on p.id = c.id
                join organizationbasic b on b.id = p.entityid where c.groupmodificationid = @groupId", new { groupId }));

            Ok(admin.GetAsync($"api/GroupModification/reviewModification/{groupId}"));
            // The group is reviewed and finished without a declare step, and finishing sets its
            // state to 5.
            Ok(admin.PostAsync("api/GroupModification/finishModification", Json(new { Id = groupId, Reason = "imported", CommitDate = DateTime.Today })));
            Assert.Equal(5, Query<int>(Ris, "select state from groupmodification where id = @groupId", new { groupId }));
            Assert.Equal(name + " imported", Query<string>(Ris, @"select b.name from organizationcommit c join organizationbasicpart p on p.id = c.id
                join organizationbasic b on b.id = p.entityid where c.lotid = @lotId and c.state = 3", new { lotId }));

            var other = CreateOrganization(Unique("Other"));
            // Pointing the exported lot number at a different organisation makes the import refuse
            // to update that lot through this group.
            exported["OrganizationLotNumber"] = Query<int>(Ris, "select number from organizationlot where id = @other", new { other });
            var wrongGroup = new MultipartFormDataContent { { new StringContent(exported.ToString()), "file", "organization.json" } };
            Assert.Equal("Import_CannotUpdateLotWhenDifferent", Error(admin.PostAsync($"api/Application/OrganizationImport?groupModificationId={groupId}", wrongGroup).Result));
        }

        [Fact]
        public void OpenDataReportListsActiveOrganisationsAndExportsThemAsCsv()
        {
            // The prefix contains a comma, so the CSV export must quote the name for the row to
            // stay intact.
            var name = Unique("Open, data");
            var lotId = CreateOrganization(name);
            var admin = TestServer.Admin();

            var rows = Ok(admin.PostAsync("api/ReportAdmin/OpenData", Json(new { OrganizationLotId = lotId })));
            // A single row is expected with the fixed structure text, the name as main
            // organisation and an empty organisation name.
            Assert.Equal(("Основна", name, ""), ((string)rows.Single()["Structure"], (string)rows.Single()["MainOrganizationName"], (string)rows.Single()["OrganizationName"]));
            var csv = admin.PostAsync("api/ReportAdmin/OpenDataExport", Json(new { OrganizationLotId = lotId })).Result.Content.ReadAsStringAsync().Result;
            var number = Query<int>(Ris, "select number from organizationlot where id = @lotId", new { lotId });
            // The number and the names are quoted, while the structure text, which has no comma,
            // is written bare.
            Assert.Contains($"\"{number}\",\"\",Основна,\"{name}\",\"\"", csv);
            // User 5 is given no permission names, so the report is refused.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("rndUser", 5).PostAsync("api/ReportAdmin/OpenData", Json(new { })).Result));
        }

        [Fact]
        public void ScientistReportCountsTheDissertationsRegisterStaffOfAnOrganisation()
        {
            var name = Unique("Reported");
            var lotId = CreateOrganization(name);
            // One register person tied to the lot, with the doctor flag and one publication; the
            // report row below expects a count of 1 in each of its four count fields.
            RasRegister.Person(Unique("First"), Unique("Last"), institutionId: lotId, doctor: true, publication: "On paper");
            var admin = TestServer.Admin();
            var filter = Json(new { ScientistReportOrderEnum = 1, OrganizationLotIds = new[] { lotId } });

            var row = Ok(admin.PostAsync("api/Report/Scientist", filter)).Single(r => (int)r["OrganizationLotId"] == lotId);
            Assert.Equal((name, 1, 1, 1, 1), ((string)row["OrganizationName"], (int)row["ScientistCount"], (int)row["ScientistProfessorCount"], (int)row["DoctorCount"], (int)row["PublicationCount"]));
            var export = admin.PostAsync("api/Report/ScientistExport", Json(new { ScientistReportOrderEnum = 1, OrganizationLotIds = new[] { lotId } })).Result;
            var bytes = export.Content.ReadAsByteArrayAsync().Result;
            // An XLSX file is a ZIP archive, so a non-trivial body starting with "PK" shows a
            // spreadsheet was returned; the message shows the status code if not.
            Assert.True(export.IsSuccessStatusCode && bytes.Length > 100 && bytes[0] == 'P' && bytes[1] == 'K', $"{(int)export.StatusCode}");
        }

        [Fact]
        public void DissertationsRegisterPersonIsFoundAndLinkedToAScientist()
        {
            var orgLotId = CreateOrganization(Unique("Dissertations"));
            // Spaces are removed so that first and last name are one word each in the search
            // pattern.
            string first = Unique("First").Replace(" ", ""), last = Unique("Last").Replace(" ", "");
            var rasLotId = RasRegister.Person(first, last, institutionId: orgLotId, doctor: true, publication: "On " + last);
            var admin = TestServer.Admin();

            var found = Ok(admin.GetAsync($"api/RegisterDissertations?searchPattern={first}%20{last}")).Single();
            // The found person's name is expected with " M " between first and last name, together
            // with fixed title and rank texts.
            Assert.Equal((rasLotId, $"{first} M {last}", "Професор", "Доктор"), ((int)found["RasLotId"], (string)found["PersonName"], (string)found["AcademicTitleName"], (string)found["AcademicRankName"]));
            // Adding two more words to the pattern must leave no match.
            Assert.Empty(Ok(admin.GetAsync($"api/RegisterDissertations?searchPattern={first}%20{last}%20x%20y")));

            var scientistLotId = (int)Ok(admin.PostAsync("api/ScientistLot", Json(new { Name = first + " " + last, NameAlt = first, Uic = NewId().ToString("D10"), IsActive = true })))["LotId"];
            // Before linking, the full info for the scientist lot is a JSON null.
            Assert.Equal(JTokenType.Null, Ok(admin.GetAsync($"api/RegisterDissertations/getFullInfo?lotId={scientistLotId}")).Type);
            Ok(admin.GetAsync($"api/ScientistCommit/connectRegisterDissertationsPersonWithScientistLot?lotId={scientistLotId}&personId={rasLotId}"));
            // After linking, the same call returns the register person's name.
            Assert.Equal($"{first} M {last}", (string)Ok(admin.GetAsync($"api/RegisterDissertations/getFullInfo?lotId={scientistLotId}"))["PersonName"]);
        }

        /// <summary>
        /// Creates an organisation lot as admin and then finishes its modification, returning the
        /// lot id used by the tests.
        /// </summary>
        private static int CreateOrganization(string name)
        {
            var client = TestServer.Admin();
            var lotId = (int)Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })))["LotId"];
            Ok(client.PostAsync("api/OrganizationLot/FinishModification", Json(new { LotId = lotId })));
            return lotId;
        }

        /// <summary>A new user of the given type in the EMS database, its e-mail the user name at localhost.</summary>
        private static int EmsUser(string userType, out string userName)
        {
            // Dots replace spaces so the name can serve as both user name and the local part of
            // the e-mail address.
            userName = Unique("user").Replace(" ", ".");
            // The row is inserted with userid 0 because the generated id is only known after the
            // insert; the next statement copies it into userid.
            var id = Query<int>(Ems, @"insert into ""user"" (userid, username, fullname, usertype, email, isactive, islocked)
                                       values (0, @userName, @userName, @userType, @userName || '@localhost', true, false) returning id", new { userName, userType });
            Query<int>(Ems, @"update ""user"" set userid = id where id = @id returning id", new { id });
            return id;
        }

        private static int NewId()
        {
            // The range runs from 1000000 to int.MaxValue - 1, so every id fits ten digits when
            // formatted as D10.
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        private static HttpContent Json(object value) => TestServer.Json(value);

        /// <summary>
        /// Adds the first ten hex digits of a new GUID, for example "Group 3f2a9c01b7", so names
        /// from different runs and tests do not collide.
        /// </summary>
        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Returns the default value when no row comes back, for example 0 for int, and throws when
        /// more than one row does.
        /// </summary>
        private static T Query<T>(string database, string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        /// <summary>
        /// Reads every row, in the order the SQL gives, into a list.
        /// </summary>
        private static System.Collections.Generic.List<T> QueryAll<T>(string database, string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.Query<T>(sql, args).ToList();
        }

        /// <summary>The answer's body; the status and body are shown when it is no success.</summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            // Any status other than 400 fails the test with the status and body in the message.
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            // The error name is read from the first entry of errorMessages in the body.
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }
    }
}
