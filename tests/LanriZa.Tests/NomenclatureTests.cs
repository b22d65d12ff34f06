/*
 * These tests drive the reference-list routes through TestServer clients and compare the answers
 * with rows read directly through Dapper. The rows come from the main, RAS, EMS and dissertations
 * databases. Tests add their own rows under unique names or random codes, so they can run beside
 * each other and beside existing data. Several tests rely on seeded rows, such as research areas
 * 4.5 and 4.6, district SOF or the EMS users rnd.admin and rnd.representative. Ok waits for an
 * answer and reads its JSON body; Error asserts a 400 and returns the first domain error name. One
 * test changes two e-mail settings on the shared Config under a lock and restores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// Reference lists: the generic list controllers and those with their own rules, the
    /// speciality and statistical classification lists with the registers they keep in step, the RAS
    /// person lists; and the user address.
    /// </summary>
    public class NomenclatureTests
    {
        /// <summary>
        /// This is the configuration object the tests share. The e-mail test changes two of its
        /// values and locks it while doing so.
        /// </summary>
        private static readonly SystemConfiguration Config = ConfigurationProvider.Configuration;
        /// <summary>
        /// Random is not thread-safe, so every use in this class locks it.
        /// </summary>
        private static readonly Random Random = new Random();

        [Fact]
        public void ReferenceListIsSearchedAddedEditedAndReordered()
        {
            var admin = TestServer.Admin();
            // A unique tag lets text searches match only the rows this test adds, whatever the
            // table already holds.
            var tag = Unique("Category");
            var first = Ok(admin.PostAsync("api/Complex/Nomenclature/Category", Json(new { Name = tag + " A", NameAlt = "A", IsActive = true })));
            var second = Ok(admin.PostAsync("api/Complex/Nomenclature/Category", Json(new { Name = tag + " B", NameAlt = "B", IsActive = true })));
            int a = (int)first["Id"], b = (int)second["Id"];

            // The tag is searched in upper case and both rows come back in the order a, b, so the
            // search ignores case.
            Assert.Equal(new[] { a, b }, Ids(Ok(admin.GetAsync($"api/Complex/Nomenclature/Category?textFilter={tag.ToUpper()}"))));
            // limit=1 and offset=1 skip the first of the two matches. TotalCount still counts both
            // (2), and the single result is b.
            var page = Ok(admin.GetAsync($"api/Complex/Nomenclature/Category/SearchResult?textFilter={tag}&limit=1&offset=1"));
            Assert.Equal((2, b), ((int)page["TotalCount"], Ids(page["Result"]).Single()));

            Ok(admin.PutAsync("api/Complex/Nomenclature/Category", Json(new { Id = a, Name = tag + " A edited", NameAlt = "A", IsActive = true })));
            // Dapper binds @a from the anonymous object's property a.
            Assert.Equal(tag + " A edited", Query<string>(Config.MainDbConnectionString, "select name from category where id = @a", new { a }));

            // ChangeViewOrder is sent without a body; both ids travel in the query string.
            Ok(admin.PutAsync($"api/Complex/Nomenclature/Category/ChangeViewOrder?nomenclatureFromId={a}&nomenclatureToId={b}", null));
            // After the swap, ordering by vieworder with id as tie-break gives b before a.
            Assert.Equal(new[] { b, a }, QueryAll<int>(Config.MainDbConnectionString, "select id from category where id in (@a, @b) order by vieworder, id", new { a, b }));

            // An id with no row gives 500, with the LINQ message of a single-row lookup in the
            // body; the test pins that answer.
            var unknown = admin.GetAsync("api/Complex/Nomenclature/Category/0").Result;
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Contains("Sequence contains no elements", unknown.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Each route is paired with SQL that yields its active rows in the order the route should
        /// list them, for example countries by vieworder descending, then id.
        /// </summary>
        [Theory]
        [InlineData("api/Nomenclature/Country", "select id from country where isactive order by vieworder desc, id")]
        [InlineData("api/Nomenclature/District", "select id from district where isactive order by vieworder desc, id")]
        [InlineData("api/Nomenclature/Municipality/Custom", "select id from municipality where isactive order by vieworder desc, id")]
        [InlineData("api/Nomenclature/Settlement/Custom", "select id from settlement where isactive order by vieworder desc, id")]
        [InlineData("api/Nomenclature/Language", "select id from language where isactive order by vieworder, name")]
        [InlineData("api/Nomenclature/ResearchArea", "select id from researcharea where isactive order by id")]
        [InlineData("api/Nomenclature/Speciality", "select id from speciality where isactive and isverified order by vieworder desc, id")]
        [InlineData("api/Nomenclature/EducationalForm", "select id from educationalform where isactive order by id")]
        [InlineData("api/Nomenclature/EducationalQualification", "select id from educationalqualification where isactive order by id")]
        [InlineData("api/Nomenclature/NationalStatisticalInstitute", "select id from nationalstatisticalinstitute where isactive order by id")]
        [InlineData("api/Nomenclature/CommitModificationReason", "select id from commitmodificationreason where isactive order by id")]
        [InlineData("api/Person/Nomenclature/AcademicRank", "select id from academicrank where isactive order by id")]
        [InlineData("api/Person/Nomenclature/AcademicTitle", "select id from academictitle where isactive order by vieworder")]
        [InlineData("api/Person/Nomenclature/Gender", "select id from gender where isactive order by id")]
        [InlineData("api/Person/Nomenclature/HonorableTitle", "select id from honorabletitle where isactive order by id")]
        [InlineData("api/Person/Nomenclature/LanguageSkillLevel", "select id from languageskilllevel where isactive order by id")]
        [InlineData("api/Person/Nomenclature/PublicationType", "select id from publicationtype where isactive order by id")]
        [InlineData("api/Organization/Nomenclature/FundingType", "select id from fundingtype where isactive order by id")]
        [InlineData("api/Organization/Nomenclature/OrganizationType", "select id from organizationtype where isactive order by name")]
        [InlineData("api/Organization/Nomenclature/OwnershipType", "select id from ownershiptype where isactive order by id")]
        [InlineData("api/Organization/Nomenclature/KidCode", "select id from kidcode where isactive order by id")]
        [InlineData("api/Organization/Nomenclature/ManagementType", "select id from managementtype where isactive order by id")]
        [InlineData("api/Project/Nomenclature/ProjectType", "select id from projecttype where isactive order by id")]
        [InlineData("api/Complex/Nomenclature/AreaOfActivity", "select id from areaofactivity where isactive order by id")]
        [InlineData("api/Complex/Nomenclature/Category", "select id from category where isactive order by id")]
        public void ListAnswersWithItsActiveRowsInItsOrder(string route, string rows)
        {
            // The expected rows are read before the request, so a row added in between can show up
            // only in the listing.
            var stored = QueryAll<int>(Config.MainDbConnectionString, rows);
            var listed = Ids(Ok(TestServer.Admin().GetAsync(route)));

            // Rows another test adds meanwhile may be listed too.
            Assert.NotEmpty(stored);
            // Keeps the listed ids that the query also gave, in listed order, and compares. Stored
            // [3, 1, 2] against listed [3, 9, 1, 2] filters to [3, 1, 2] and passes. A stored row
            // that is missing or out of place fails.
            Assert.Equal(stored, listed.Where(stored.Contains));
        }

        [Fact]
        public void ListsNarrowByPlaceCodeLevelAndQualification()
        {
            var admin = TestServer.Admin();
            // Seeded rows are looked up by code. QuerySingleOrDefault gives 0 for a missing row,
            // and the filters below then fail.
            var district = Query<int>(Config.MainDbConnectionString, "select id from district where code = 'SOF'");
            var municipality = Query<int>(Config.MainDbConnectionString, "select id from municipality where code = 'SOF46'");
            var root = Query<int>(Config.MainDbConnectionString, "select id from nationalstatisticalinstitute where code = '06'");

            // A settlement search by district, municipality and a text fragment yields exactly one
            // row, checked together with both ids.
            var settlements = Ok(admin.GetAsync($"api/Nomenclature/Settlement/Custom?districtId={district}&municipalityId={municipality}&textFilter=Соф"));
            Assert.Equal(new[] { ("гр. София", district, municipality) }, settlements.Select(s => ((string)s["Name"], (int)s["DistrictId"], (int)s["MunicipalityId"])));
            // Every municipality listed for the district carries that district's id. An empty
            // answer would also pass Assert.All.
            Assert.All(Ok(admin.GetAsync($"api/Nomenclature/Municipality/Custom?districtId={district}")), m => Assert.Equal(district, (int)m["DistrictId"]));

            // The filter 4.6 matches an area code, and exactly one area is in the answer.
            Assert.Equal(new[] { "Информатика и компютърни науки" }, Ok(admin.GetAsync("api/Nomenclature/ResearchArea?textFilter=4.6")).Select(r => (string)r["Name"]));
            // getOnlyChilds leaves out areas without a parent, so each listed area has a ParentId.
            Assert.All(Ok(admin.GetAsync("api/Nomenclature/ResearchArea?getOnlyChilds=true")), r => Assert.NotNull((int?)r["ParentId"]));
            Assert.Equal(new[] { "85.42" }, Ok(admin.GetAsync("api/Organization/Nomenclature/KidCode?textFilter=85.42")).Select(k => (string)k["Code"]));

            // Asks for level-2 entries under root 06 with qualification type 1. Entry 0613 is
            // among them, and every entry has level 2 and the root as parent.
            var narrow = Ok(admin.GetAsync($"api/Nomenclature/NationalStatisticalInstitute?level=2&parentId={root}&nsiQualificationType=1"));
            Assert.Contains(narrow, n => (string)n["Code"] == "0613" && (string)n["Parent"]["Code"] == "06");
            Assert.All(narrow, n => Assert.Equal((2, root), ((int)n["Level"], (int)n["ParentId"])));

            // The alias is sent as Bachelor, yet the bachelor row is excluded, so alias matching
            // ignores case here. Other qualifications, such as doctor, remain.
            var notBachelor = Ok(admin.GetAsync("api/Nomenclature/EducationalQualification?alias=Bachelor&excludeAlias=true"));
            Assert.DoesNotContain(notBachelor, q => (string)q["Alias"] == "bachelor");
            Assert.Contains(notBachelor, q => (string)q["Alias"] == "doctor");
            Assert.Equal(new[] { "Английски" }, Ok(admin.GetAsync("api/Nomenclature/Language?textFilter=англ")).Select(l => (string)l["Name"]));
            // The code is sent with a trailing space (%20) and still finds the en row.
            Assert.Equal("en", (string)Ok(admin.GetAsync("api/Nomenclature/Language/Code/en%20"))["Code"]);
        }

        [Fact]
        public void SecondVersionListPagesCountsAddsEditsReordersDeletesAndLogsIndexViews()
        {
            var admin = TestServer.Admin();
            var tag = Unique("Area");
            // Both rows are created with explicit view orders 1 and 2.
            var first = Ok(admin.PostAsync("api/Nomenclature/EvaluationScienceArea", Json(new { Name = tag + " A", NameAlt = "A", IsActive = true, ViewOrder = 1 })));
            var second = Ok(admin.PostAsync("api/Nomenclature/EvaluationScienceArea", Json(new { Name = tag + " B", NameAlt = "B", IsActive = true, ViewOrder = 2 })));
            int a = (int)first["Id"], b = (int)second["Id"];

            // With the tag and isActive=true, TotalCount is 2 and offset 1 leaves only b.
            var page = Ok(admin.GetAsync($"api/Nomenclature/EvaluationScienceArea?textFilter={tag}&limit=1&offset=1&isActive=true"));
            Assert.Equal((2, b), ((int)page["TotalCount"], Ids(page["Result"]).Single()));

            // The edit also clears IsActive, which the next two asserts observe, in the table and
            // in the active-only list.
            Ok(admin.PutAsync("api/Nomenclature/EvaluationScienceArea", Json(new { Id = a, Name = tag + " A edited", NameAlt = "A", IsActive = false, ViewOrder = 1 })));
            Assert.Equal((tag + " A edited", false), Query<(string, bool)>(Config.MainDbConnectionString, "select name, isactive from evaluationsciencearea where id = @a", new { a }));
            Assert.Equal(new[] { b }, Ids(Ok(admin.GetAsync($"api/Nomenclature/EvaluationScienceArea?textFilter={tag}&isActive=true"))["Result"]));

            // The swap answers with a page of the list, Limit 1000 being sent in the body. Among
            // its ids, b now comes before a, as it does in the table.
            var reordered = Ok(admin.PutAsync($"api/Nomenclature/EvaluationScienceArea/{a}/ChangeViewOrder/{b}", Json(new { Limit = 1000 })));
            Assert.Equal(new[] { b, a }, Ids(reordered["Result"]).Where(id => id == a || id == b));
            Assert.Equal(new[] { b, a }, QueryAll<int>(Config.MainDbConnectionString, "select id from evaluationsciencearea where id in (@a, @b) order by vieworder, id", new { a, b }));

            // Delete removes the row itself: the single-row query then gives null, and reading
            // that id gives 500.
            Ok(admin.DeleteAsync($"api/Nomenclature/EvaluationScienceArea/{b}"));
            Assert.Null(Query<int?>(Config.MainDbConnectionString, "select id from evaluationsciencearea where id = @b", new { b }));
            Assert.Equal(HttpStatusCode.InternalServerError, admin.GetAsync($"api/Nomenclature/EvaluationScienceArea/{b}").Result.StatusCode);

            // count(*) is bigint in PostgreSQL, and the ::int cast lets Dapper map it to int. The
            // like pattern matches notes that begin with the given text.
            const string logged = "select count(*)::int from actionworkflow where note like 'NomenclatureV2:Get(EvaluationIndex)%'";
            var before = Query<int>(Config.MainDbConnectionString, logged);
            Assert.Contains(Ok(admin.GetAsync("api/Nomenclature/EvaluationIndexType?textFilter=публикации"))["Result"], i => (string)i["Code"] == "1.1");
            // The count must be greater, not exactly one more, because other requests may log
            // matching notes at the same time.
            Assert.True(Query<int>(Config.MainDbConnectionString, logged) > before);
        }

        [Fact]
        public void SpecialityOfAnInternalUserIsCodedAtOnceAndItsRenameReachesTheRasRegister()
        {
            // Reads the seeded EMS user's id and full name. The full name is later expected as the
            // creator's name and in the history row.
            var (userId, fullname) = EmsUser("rnd.admin");
            // This user holds system#access together with read and edit; a user lacking
            // system#access is refused below.
            var admin = TestServer.As("emsUser", userId, "system#access", "registerRnd#read", "registerRnd#edit");
            var area = Query<int>(Config.MainDbConnectionString, "select id from researcharea where code = '4.6'");
            var bachelor = Query<int>(Config.MainDbConnectionString, "select id from educationalqualification where alias = 'bachelor'");
            var name = Unique("Software");
            // The body carries the area's code number and the qualification alias next to the ids.
            // The second post below sends only the ids.
            var body = new { Name = name, ResearchAreaId = area, EducationalQualificationId = bachelor, ResearchArea = new { CodeNumber = "0406" }, EducationalQualification = new { Alias = "bachelor" } };

            var speciality = Ok(admin.PostAsync("api/Nomenclature/Speciality", Json(body)));
            int id = (int)speciality["Id"];
            // The area's counter is read after the post, so it holds the number given to this
            // speciality.
            var counter = Query<int>(Config.MainDbConnectionString, "select counter from researchareaspecialitycounter where id = @area", new { area });
            // The code is the area code number, then the counter in four digits, then a final 2 in
            // this bachelor case; counter 17 gives 040600172. A speciality added by an internal
            // user is verified at once and records its creator.
            Assert.Equal(($"0406{counter:0000}2", true, userId), ((string)speciality["Code"], (bool)speciality["IsVerified"], (int)speciality["CreatedByUserId"]));
            // A leading space and upper case still count as the same name, so the duplicate check
            // trims the name and ignores case.
            Assert.Equal("Speciality_Exists", Error(admin.PostAsync("api/Nomenclature/Speciality", Json(new { Name = " " + name.ToUpper(), body.ResearchAreaId, body.EducationalQualificationId }))));
            // Posted with the ids alone, the area and the qualification are read from the register.
            var byIds = Ok(admin.PostAsync("api/Nomenclature/Speciality", Json(new { Name = Unique("Networks"), body.ResearchAreaId, body.EducationalQualificationId })));
            // The next speciality in the area takes the counter plus one: after 040600172 comes
            // 040600182.
            Assert.Equal($"0406{counter + 1:0000}2", (string)byIds["Code"]);

            // A lower-case name finds the single speciality, and its creator is shown by full
            // name.
            var filtered = Ok(admin.PostAsync("api/Nomenclature/Speciality/Filtered", Json(new { Name = name.ToLower(), Offset = 0, Limit = 10 })));
            Assert.Equal((1, fullname), ((int)filtered["total"], (string)filtered["items"][0]["CreatedByUsername"]));

            // An organisation with a speciality part pointing to this speciality is finished,
            // after which its speciality is looked up in the RAS register.
            var lot = Organization(admin, area, new { Name = name, ResearchAreaId = area, EducationalQualificationId = bachelor, SpecialityId = id, CodeMON = (string)speciality["Code"] });
            Finish(admin, lot.LotId);
            // This is the id of the organisation's speciality part. The RAS register keeps the
            // speciality under that same id.
            var initialPartId = Query<int>(Config.MainDbConnectionString, "select p.id from organizationspecialitypart p join organizationspeciality s on s.id = p.entityid where s.specialityid = @id", new { id });
            Assert.Equal(name, Query<string>(Config.RasDbConnectionString, "select name from speciality where id = @initialPartId", new { initialPartId }));

            // An update to the name the speciality already has is still refused as existing.
            Assert.Equal("Speciality_Exists", Error(admin.PutAsync("api/Nomenclature/Speciality", Json(new { Id = id, Name = name, IsVerified = true }))));
            Assert.Equal("Speciality_DoesNotExist", Error(admin.PutAsync("api/Nomenclature/Speciality", Json(new { Id = 0, Name = name, IsVerified = true }))));
            // An update must carry IsVerified true; without it the error is
            // Speciality_NotVerified.
            Assert.Equal("Speciality_NotVerified", Error(admin.PutAsync("api/Nomenclature/Speciality", Json(new { Id = id, Name = name + " 2" }))));
            // The edit permission without system#access is not enough to update.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", userId, "registerRnd#edit").PutAsync("api/Nomenclature/Speciality", Json(new { Id = id, Name = name + " 2", IsVerified = true }))));

            // A valid rename changes the list row and writes a history row with the old name and
            // the editor's full name. It also carries the new name into the organisation's
            // speciality and the RAS register.
            Ok(admin.PutAsync("api/Nomenclature/Speciality", Json(new { Id = id, Name = name + " 2", IsVerified = true })));
            Assert.Equal(name + " 2", Query<string>(Config.MainDbConnectionString, "select name from speciality where id = @id", new { id }));
            Assert.Equal((name, fullname), Query<(string, string)>(Config.MainDbConnectionString, "select specialityoldname, userfullname from specialityhistory where specialityid = @id", new { id }));
            Assert.Equal(name + " 2", Query<string>(Config.MainDbConnectionString, "select name from organizationspeciality where specialityid = @id", new { id }));
            Assert.Equal(name + " 2", Query<string>(Config.RasDbConnectionString, "select name from speciality where id = @initialPartId", new { initialPartId }));
        }

        [Fact]
        public void SpecialityOfARepresentativeWaitsForVerificationInAnAccreditedArea()
        {
            var (adminId, _) = EmsUser("rnd.admin");
            var (userId, _) = EmsUser("rnd.representative");
            var admin = TestServer.As("emsUser", adminId, "system#access", "registerRnd#read", "registerRnd#edit");
            // Two user types are joined by a comma. The rndUser type alone is refused below with
            // the individual-permissions error.
            var representative = TestServer.As("rndUser,rndSpecialityUser", userId);
            var area = Query<int>(Config.MainDbConnectionString, "select id from researcharea where code = '4.5'");
            var otherArea = Query<int>(Config.MainDbConnectionString, "select id from researcharea where code = '4.6'");
            var master = Query<int>(Config.MainDbConnectionString, "select id from educationalqualification where alias = 'masterHigh'");
            var lot = Organization(admin, area);
            Finish(admin, lot.LotId);
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = lot.LotId, LotType = 1 })));
            // For this lot, the research-area list holds only the area Organization accredited.
            Assert.Equal(new[] { area }, Ok(admin.GetAsync($"api/Nomenclature/ResearchArea?organizationLotId={lot.LotId}")).Select(r => (int)r["Id"]));

            var name = Unique("Statistics");
            Assert.Equal("Permissions_NotEnoughIndividualPermissions", Error(TestServer.As("rndUser", userId).PostAsync("api/Nomenclature/Speciality", Json(new { Name = name, ResearchAreaId = area, EducationalQualificationId = master }))));
            // The lot is accredited in 4.5 only, so a speciality in 4.6 is refused.
            Assert.Equal("Speciality_CannotCreateSpecialityWithNoRAAccreditation", Error(representative.PostAsync("api/Nomenclature/Speciality", Json(new { Name = name, ResearchAreaId = otherArea, EducationalQualificationId = master }))));
            // A representative's Code and IsVerified are not kept: the speciality comes back
            // unverified and without a code.
            var speciality = Ok(representative.PostAsync("api/Nomenclature/Speciality", Json(new { Name = name, ResearchAreaId = area, EducationalQualificationId = master, Code = "1", IsVerified = true })));
            int id = (int)speciality["Id"];
            Assert.Equal((false, (string)null, userId), ((bool)speciality["IsVerified"], (string)speciality["Code"], (int)speciality["CreatedByUserId"]));
            Assert.Equal(1, (int)Ok(representative.PostAsync("api/Nomenclature/Speciality/Filtered", Json(new { Name = name, Offset = 0, Limit = 10 })))["total"]);
            // The plain list leaves out the unverified speciality, so the admin does not find it
            // yet.
            Assert.DoesNotContain(Ok(admin.GetAsync($"api/Nomenclature/Speciality?textFilter={name}")), s => (int)s["Id"] == id);

            // Deactivating is refused while the speciality is unverified.
            Assert.Equal("Speciality_CannotDeactiveUnverified", Error(admin.PutAsync($"api/Nomenclature/Speciality/{id}/Deactive", null)));
            // Verifying assigns the code: 0405, then the counter in four digits, then a final 3 in
            // this masterHigh case; counter 5 gives 040500053.
            var verified = Ok(admin.PutAsync($"api/Nomenclature/Speciality/{id}/Verify", null));
            var counter = Query<int>(Config.MainDbConnectionString, "select counter from researchareaspecialitycounter where id = @area", new { area });
            Assert.Equal(($"0405{counter:0000}3", true), ((string)verified["Code"], (bool)verified["IsVerified"]));
            Assert.Equal("Speciality_CannotVerifyVerified", Error(admin.PutAsync($"api/Nomenclature/Speciality/{id}/Verify", null)));
            Assert.Contains(Ok(admin.GetAsync($"api/Nomenclature/Speciality?textFilter={name}")), s => (int)s["Id"] == id);

            // A deactivated speciality drops out of the list, and activating sets IsActive back.
            Assert.False((bool)Ok(admin.PutAsync($"api/Nomenclature/Speciality/{id}/Deactive", null))["IsActive"]);
            Assert.DoesNotContain(Ok(admin.GetAsync($"api/Nomenclature/Speciality?textFilter={name}")), s => (int)s["Id"] == id);
            Assert.True((bool)Ok(admin.PutAsync($"api/Nomenclature/Speciality/{id}/Active", null))["IsActive"]);
            // Deleting a verified speciality is refused.
            Assert.Equal("Speciality_CannotDeleteVerifiedSpeciality", Error(admin.DeleteAsync($"api/Nomenclature/Speciality/{id}")));
        }

        [Fact]
        public void OrganisationListKeepsRepresentativesToTheirOrganisationsAndDepartmentsToTheirLot()
        {
            var (userId, _) = EmsUser("rnd.representative");
            var admin = TestServer.Admin();
            var area = Query<int>(Config.MainDbConnectionString, "select id from researcharea where code = '4.5'");
            var tag = Unique("Academy");
            // Two organisations share the tag, and only own is linked to the representative.
            var own = Organization(admin, area, name: tag + " own");
            var other = Organization(admin, area, name: tag + " other");
            Finish(admin, own.LotId);
            Finish(admin, other.LotId);
            Ok(admin.PostAsync("api/LotUser/link", Json(new { UserId = userId, LotId = own.LotId, LotType = 1 })));

            // Both lots match the upper-case tag. Ordering by id == other descending puts other
            // first, since true sorts after false, so the check does not depend on the answer's
            // order.
            Assert.Equal(new[] { other.LotId, own.LotId }, Ids(Ok(admin.GetAsync($"api/Nomenclature/Organization?textFilter={tag.ToUpper()}"))).OrderByDescending(id => id == other.LotId));
            // The representative sees only its linked organisation.
            Assert.Equal(new[] { own.LotId }, Ids(Ok(TestServer.As("rndUser", userId).GetAsync($"api/Nomenclature/Organization?textFilter={tag}"))));
            // An EMS user with no permissions is refused.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", 1).GetAsync($"api/Nomenclature/Organization?textFilter={tag}")));

            // Departments with the same name exist under both lots. lotId limits the match to
            // own's department, and the upper-case text filter still finds it.
            var department = (int)Ok(admin.PostAsync("api/OrganizationDepartment", Json(new { Name = tag + " laboratory", OrganizationLotId = own.LotId })))["Id"];
            Ok(admin.PostAsync("api/OrganizationDepartment", Json(new { Name = tag + " laboratory", OrganizationLotId = other.LotId })));
            Assert.Equal(new[] { department }, Ids(Ok(admin.GetAsync($"api/Nomenclature/OrganizationDepartment?lotId={own.LotId}&textFilter=LABORATORY"))));
        }

        [Fact]
        public void NewSpecialityWithoutClassificationIsAnnouncedByEmailWhenItsModificationIsDeclared()
        {
            var admin = TestServer.Admin();
            var area = Query<int>(Config.MainDbConnectionString, "select id from researcharea where code = '4.5'");
            var bachelor = Query<int>(Config.MainDbConnectionString, "select id from educationalqualification where alias = 'bachelor'");
            var name = Unique("Algebra");
            // The speciality part names a speciality without a SpecialityId, which declaring the
            // modification is expected to announce by e-mail.
            var lot = Organization(admin, area, new { Name = name, ResearchAreaId = area, EducationalQualificationId = bachelor, Duration = 4 });
            // The group modification's type is sent by name here.
            var groupModification = (int)Ok(admin.PostAsync("api/GroupModification", Json(new { lot.LotId, Type = "ScientificOrganization" })))["Id"];

            // The lock keeps other code that also locks Config from seeing the changed values.
            // finally restores them even when the request fails.
            lock (Config)
            {
                var (enabled, addresses) = (Config.EnableNsiEmailSend, Config.NsiEmailAddresses);
                Config.EnableNsiEmailSend = true;
                Config.NsiEmailAddresses = new List<string> { "nsi@localhost" };
                try { Ok(admin.GetAsync($"api/GroupModification/declareModification/{groupModification}")); }
                finally { (Config.EnableNsiEmailSend, Config.NsiEmailAddresses) = (enabled, addresses); }
            }

            // Finds the e-mail by its type alias and a subject ending in the unique name, joined
            // with its addressee row.
            var email = Query<(string, string, string, int)>(Config.MainDbConnectionString, @"select e.subject, e.body, a.address, a.emailstatus from email e
                join emailtype t on t.id = e.emailtypeid join emailaddressee a on a.emailid = e.id
                where t.alias = 'NewSpecialityCreated' and e.subject like '%' || @name", new { name });
            // The subject, the addressee and that addressee's status are checked. The body must
            // name the organisation and show the speciality in bold.
            Assert.Equal(("Нова специалност: " + name, "nsi@localhost", 1), (email.Item1, email.Item3, email.Item4));
            Assert.Contains(lot.Name + " добави специалност <b>" + name + "</b>", email.Item2);
        }

        [Fact]
        public void ClassificationEntryIsStoredInBothRegistersWithTheSameKey()
        {
            var admin = TestServer.Admin();
            var root = Query<int>(Config.MainDbConnectionString, "select id from nationalstatisticalinstitute where code = '06'");
            var parent = Query<int>(Config.MainDbConnectionString, "select id from nationalstatisticalinstitute where code = '0613'");
            var bachelor = Query<int>(Config.MainDbConnectionString, "select id from educationalqualification where alias = 'bachelor'");
            var doctor = Query<int>(Config.MainDbConnectionString, "select id from educationalqualification where alias = 'doctor'");
            string code;
            // 0613 followed by five random digits gives a code under parent 0613 that no other run
            // is likely to use.
            lock (Random) code = "0613" + Random.Next(10000, 99999);
            // The code carries a trailing space, and no level is sent.
            var entry = new { Code = code + " ", Name = "Data science " + code, ParentId = parent, RootId = root, NsiEducationalQualifications = new[] { new { EducationalQualificationId = bachelor } } };

            int id = (int)Ok(admin.PostAsync("api/Nomenclature/NationalStatisticalInstitute", Json(entry)))["Id"];
            // The entry is stored trimmed, active and at level 3, one below 0613, which the
            // level-2 query in ListsNarrowByPlaceCodeLevelAndQualification lists under the root.
            Assert.Equal((code, 3, true), Query<(string, int, bool)>(Config.MainDbConnectionString, "select code, level, isactive from nationalstatisticalinstitute where id = @id", new { id }));
            // The same id, with its code, parent and root, is found in the dissertations register.
            Assert.Equal((code, parent, root), Query<(string, int, int)>(Config.RegisterDissertationsConnectionString, "select code, parentid, rootid from nationalstatisticalinstitute where id = @id", new { id }));
            Assert.Equal("Nsi_Exists", Error(admin.PostAsync("api/Nomenclature/NationalStatisticalInstitute", Json(entry))));
            // Without ParentId the post fails with Nsi_RequiredFields.
            Assert.Equal("Nsi_RequiredFields", Error(admin.PostAsync("api/Nomenclature/NationalStatisticalInstitute", Json(new { entry.Code, entry.Name, entry.RootId }))));
            // A different code avoids the duplicate error, so what is refused is the empty
            // qualification list.
            Assert.Equal("Nsi_EducationalQualificationsRequired", Error(admin.PostAsync("api/Nomenclature/NationalStatisticalInstitute", Json(new { Code = code + "1", entry.Name, entry.ParentId, entry.RootId, NsiEducationalQualifications = new object[0] }))));

            // After the collection PUT with doctor, both bachelor and doctor are read back, so the
            // earlier link is not removed.
            Ok(admin.PutAsync($"api/Nomenclature/NationalStatisticalInstitute/{id}/Collection", Json(new[] { new { EducationalQualificationId = doctor } })));
            var stored = Ok(admin.GetAsync($"api/Nomenclature/NationalStatisticalInstitute/{id}"));
            // Reading the entry nests its parent chain: 0613, then 06.
            Assert.Equal(("0613", "06"), ((string)stored["Parent"]["Code"], (string)stored["Parent"]["Parent"]["Code"]));
            Assert.Equal(new[] { "bachelor", "doctor" }, stored["NsiEducationalQualifications"].Select(q => (string)q["EducationalQualification"]["Alias"]).OrderBy(a => a));
            // registerRnd#edit alone is not enough to read the entry.
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", 1, "registerRnd#edit").GetAsync($"api/Nomenclature/NationalStatisticalInstitute/{id}")));

            // ByChildCode gives the parent of the entry with that code.
            Assert.Equal(parent, (int)Ok(admin.GetAsync($"api/Nomenclature/NationalStatisticalInstitute/ByChildCode?childCode={code}"))["Id"]);
            var filtered = Ok(admin.PostAsync("api/Nomenclature/NationalStatisticalInstitute/Filtered", Json(new { Code = code, RootId = root, Offset = 0, Limit = 10 })));
            // Filtering by the code returns the entry together with its ancestors. Sorting removes
            // the answer's order, and the expected array lists root, parent and entry in ascending
            // id order.
            Assert.Equal(new[] { root, parent, id }, Ids(filtered["condensedNsiNomenclatures"]).OrderBy(i => i));
            // Without Offset and Limit the same three entries come back.
            Assert.Equal(new[] { root, parent, id }, Ids(Ok(admin.PostAsync("api/Nomenclature/NationalStatisticalInstitute/Filtered", Json(new { Code = code, RootId = root })))["condensedNsiNomenclatures"]).OrderBy(i => i));
        }

        [Fact]
        public void RasPersonListsAnswerFromTheRasRegister()
        {
            TestServer.StandIns();
            // The expected ranks are the active ones matching the search text in either name
            // column, ordered by vieworder, name and id.
            var ranks = QueryAll<string>(Config.RasDbConnectionString, "select name from academicranktype where isactive and (name ilike '%асистент%' or namealt ilike '%assistant%') order by vieworder, name, id");

            var listed = Ok(TestServer.Anonymous().GetAsync("api/Nomenclature/Ras/Person/AcademicRank?textFilter=асистент&limit=1&offset=1"));
            // Offset 1 and limit 1 select only the second expected rank.
            Assert.Equal(ranks.Skip(1).Take(1), listed.Select(r => (string)r["Name"]));
            // Without filters, the degree list equals every active degree code in the same order.
            Assert.Equal(QueryAll<string>(Config.RasDbConnectionString, "select code from academicdegreetype where isactive order by vieworder, name, id"),
                Ok(TestServer.Anonymous().GetAsync("api/Nomenclature/Ras/Person/AcademicDegree")).Select(d => (string)d["Code"]));
        }

        [Fact]
        public void UserAddressIsStoredReadAndChanged()
        {
            var admin = TestServer.Admin();
            int userId;
            // A random user id keeps this address apart from rows other tests add.
            lock (Random) userId = Random.Next(1000000, int.MaxValue);

            Ok(admin.PostAsync("api/userAddress", Json(new { UserId = userId, Uin = "7501010010", Phone = "02 123", PostCode = "1000", City = "София", Address = "ул. Шипка 6" })));
            Assert.Equal("ул. Шипка 6", (string)Ok(admin.GetAsync($"api/userAddress/{userId}"))["Address"]);

            // The body's UserId 1 is not used, so the row stays under the route's user. Uin, which
            // the body leaves out, is stored as null.
            Ok(admin.PutAsync($"api/userAddress/{userId}", Json(new { UserId = 1, City = "Пловдив", Address = "бул. Марица 2", Fax = "032 1" })));
            Assert.Equal((userId, "Пловдив", "бул. Марица 2", "032 1", (string)null), Query<(int, string, string, string, string)>(Config.MainDbConnectionString,
                "select userid, city, address, fax, uin from useraddress where userid = @userId", new { userId }));
        }

        [Fact]
        public void UserAddressNeedsAnEditorAndAnExistingAddressToChange()
        {
            var admin = TestServer.Admin();
            // An unknown user gives a JSON null body, while changing that address gives 500.
            Assert.Equal(JTokenType.Null, Ok(admin.GetAsync("api/userAddress/0")).Type);
            Assert.Equal(HttpStatusCode.InternalServerError, admin.PutAsync("api/userAddress/0", Json(new { City = "София" })).Result.StatusCode);
            // Reading needs a signed-in user, and registerRnd#read alone is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, TestServer.Anonymous().GetAsync("api/userAddress/0").Result.StatusCode);
            Assert.Equal("Permissions_NotEnoughGeneralPermissions", Error(TestServer.As("emsUser", 1, "registerRnd#read").GetAsync("api/userAddress/0")));
        }


        /// <summary>
        /// Creates a lot whose first commit has an accredited, active research area. If a
        /// speciality is given, it also adds a speciality part built from that object, made active
        /// and taught in the lowest-id language coded bg. Returns the lot id, the commit id and the
        /// name.
        /// </summary>
        private static (int LotId, int CommitId, string Name) Organization(HttpClient client, int areaId, object speciality = null, string name = null)
        {
            name = name ?? Unique("Institute");
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name, IsActive = true })));
            int lotId = (int)created["LotId"], commitId = (int)created["Id"];
            Ok(client.PostAsync($"api/OrganizationCommit/OrganizationAccreditedResearchArea/{commitId}", Json(new { ResearchAreaId = areaId, IsAccredited = true, IsActive = true })));
            if (speciality != null)
            {
                var part = JObject.FromObject(speciality);
                part["IsActive"] = true;
                part["OrganizationSpecialityLanguages"] = new JArray(new JObject { ["LanguageId"] = Query<int>(Config.MainDbConnectionString, "select min(id) from language where code = 'bg'") });
                Ok(client.PostAsync($"api/OrganizationCommit/OrganizationSpeciality/{commitId}", Json(part)));
            }
            return (lotId, commitId, name);
        }

        /// <summary>
        /// Finishes the lot's current modification through the admin route, as several tests do
        /// before linking users or reading registers.
        /// </summary>
        private static void Finish(HttpClient client, int lotId) =>
            Ok(client.PostAsync("api/OrganizationLot/FinishModification", Json(new { LotId = lotId })));

        /// <summary>
        /// user is a reserved word in PostgreSQL, so the table name is quoted.
        /// </summary>
        private static (int Id, string Fullname) EmsUser(string username) =>
            Query<(int, string)>(Config.EmsDbConnectionString, "select id, fullname from \"user\" where username = @username", new { username });

        /// <summary>
        /// Waits for the answer and returns its JSON body through Read.
        /// </summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();

        /// <summary>The name of the domain error a 400 answer carries.</summary>
        private static string Error(System.Threading.Tasks.Task<HttpResponseMessage> request)
        {
            var response = request.Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {text}");
            return (string)JToken.Parse(text)["errorMessages"][0]["name"];
        }

        /// <summary>
        /// Takes each element's Id, keeping the answer's order.
        /// </summary>
        private static int[] Ids(JToken list) => list.Select(e => (int)e["Id"]).ToArray();

        private static HttpContent Json(object value) => TestServer.Json(value);

        /// <summary>
        /// Gives the prefix, a space and the first ten hex digits of a new GUID.
        /// </summary>
        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// QuerySingleOrDefault gives default(T) when no row comes back (0 for int, null for
        /// nullable and reference types) and throws when more than one does.
        /// </summary>
        private static T Query<T>(string connectionString, string sql, object parameters = null)
        {
            using (var connection = new NpgsqlConnection(connectionString))
                return connection.QuerySingleOrDefault<T>(sql, parameters);
        }

        /// <summary>
        /// Returns all rows mapped to T, in the order the SQL gives them.
        /// </summary>
        private static List<T> QueryAll<T>(string connectionString, string sql, object parameters = null)
        {
            using (var connection = new NpgsqlConnection(connectionString))
                return connection.Query<T>(sql, parameters).ToList();
        }
    }
}
