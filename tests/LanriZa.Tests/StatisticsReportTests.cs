/*
 * Integration tests for the report register's statistics downloads. Each test builds its data
 * through the register's API (organisations, faculties, result lots), through RasRegister.Person
 * for scientists, and through direct SQL updates to the RAS tables and the register's own
 * database. It then downloads an Excel export through the shared Admin client and reads it as rows
 * keyed by header text. Every name goes through Unique, so a test finds only its own rows even
 * though all tests share one database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Dapper;
using Newtonsoft.Json.Linq;
using Npgsql;
using OfficeOpenXml;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// The statistics downloads of the report register (the set, faculty and scientist preview
    /// exports, and the research-area export) over organisations entered in the register and
    /// scientists, ranks, degrees and publications in the RAS register's tables.
    /// </summary>
    public class StatisticsReportTests
    {
        /// <summary>
        /// The register's own database, used directly for the research area lookup and the funding
        /// application inserts; RAS tables are reached through RasRegister.Database in Ras instead.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";

        /// <summary>
        /// One client for all tests, holding the EMS user type with every register permission.
        /// </summary>
        private static readonly HttpClient Admin = TestServer.Admin();

        [Fact]
        public void PublicationAndScientistStatisticsCountEachOrganisation()
        {
            var (organization, name) = Organization();
            var first = RasRegister.Person("Ivan", Unique("Scopus"), institutionId: organization, publication: "Indexed");
            RasRegister.Person("Maria", Unique("Plain"), institutionId: organization, rank: "docent", publication: "Plain");
            // Only the first person's publication is marked indexed. That gives one of each
            // Scopus/WoS count below, while the second person still counts towards the total of 2.
            Ras("update publication set isscopus = true, scopussjr = 'Q1', scopussnip = 'Median', iswos = true, wosindex = 'SCIE' where id in " + Parts("publication"), new { lot = first });

            // The tuple compares only the Winner field of the response, which must be 0 for a
            // fresh report id.
            Assert.Equal((0, 0), ((int)Ok(Admin.PostAsync($"api/Report/{Guid.NewGuid()}/SendSms", TestServer.Json(new { })))["Winner"], 0));
            var publications = Sheet(Admin.GetAsync($"api/Report/{Guid.NewGuid()}/ExportPublication"));
            var row = Row(publications, name);
            Assert.Equal(new[] { "2", "1", "1", "1", "1", "1" },
                new[] { "Общ брой учени", "Scopus", "Wos", "Scopus - SjrQ1", "Scopus - SNIPMedian", "Wos - SCIE" }.Select(h => row[h]));
            // Q2 stays 0 because the update set only Q1.
            Assert.Equal("0", row["Scopus - SjrQ2"]);
            // Ivan is created without a rank, yet the assertion expects him as the one professor
            // beside Maria the docent.
            var scientists = Row(Sheet(Admin.GetAsync($"api/Report/{Guid.NewGuid()}/ExportScientist")), name);
            Assert.Equal(new[] { "2", "1", "1", "2" }, new[] { "Общ брой учени", "Учени на АД - Професори", "Учени на АД - Доценти", "Публикации" }.Select(h => scientists[h]));
        }

        [Fact]
        public void FacultyAndPreviewDownloadsListOrganisationsWithTheirFaculties()
        {
            var (organization, name) = Organization();
            var (faculty, facultyName) = Organization(organization);
            var lot = RasRegister.Person("Elena", Unique("Faculty"), institutionId: organization, facultyId: faculty, areaCode: "4.6", doctor: true);
            Ras("update academicdegree set sciencespecialty = 'Robotics' where id in " + Parts("academicdegree"), new { lot });

            foreach (var route in new[] { "FacultyDetail/ExportAll", "Export/Scientist/ByFaculty" })
            {
                // The organisation is numbered and counts its faculty's staff; the faculty follows it, unnumbered.
                var sheet = Sheet(Admin.GetAsync("api/Report/" + route));
                // RowOf matches column 2 exactly from row 3 on, and Single throws unless each name
                // appears exactly once.
                int at = RowOf(sheet, name), unit = RowOf(sheet, facultyName);
                Assert.Equal((true, "1", true, "", "1"), (sheet.Cells[at, 1].Text != "", sheet.Cells[at, 3].Text, unit > at, sheet.Cells[unit, 1].Text, sheet.Cells[unit, 3].Text));
            }

            // The preview row is found by any cell containing the person's lot id.
            var preview = Row(Sheet(Admin.GetAsync("api/Report/Preview/Export")), lot.ToString());
            // The field column is derived from the area code: 4.6 yields the field "4 …" and the
            // area "4.6 …".
            Assert.Equal(new[] { name, "Професор", "4 Природни науки, математика и информатика", "4.6 Информатика и компютърни науки", "Robotics" },
                new[] { "Организация", "Научно звание", "Научна област", "Закрепена научна област", "Закрепена научна специалност" }.Select(h => preview[h]));
            // Filtering by the faculty's lot returns only the faculty, not its parent
            // organisation.
            var experience = Ok(Admin.PostAsync("api/Report/ScientistExperience", TestServer.Json(new { OrganizationLotIds = new[] { faculty } })));
            Assert.Equal(new[] { facultyName }, experience.Select(o => (string)o["OrganizationName"]));
        }

        [Fact]
        public void ResearchAreaDownloadCountsWhatTheDirectionsScientistsPublishedAndAppliedFor()
        {
            var (organization, name) = Organization();
            var (other, _) = Organization();
            var last = Unique("Area");
            // Only Ivan is in the first organisation. Petar and Maria are in the second, with
            // Maria alone in area 4.5, so two directions appear when both organisations are
            // filtered.
            var first = RasRegister.Person("Ivan", last, institutionId: organization, areaCode: "4.6", doctor: true, publication: "Unindexed");
            var second = RasRegister.Person("Petar", Unique("Area"), institutionId: other, areaCode: "4.6", publication: "Study");
            RasRegister.Person("Maria", Unique("Area"), institutionId: other, areaCode: "4.5");
            // The expected "Хирш индекс - Scopus" is 1, not 7. The Cybele flag is what the "Учен
            // положил" column shows as True.
            Ras("update person set hindexscopus = 7, hascharacterevaluationincybele = true where id in (select pp.entityid from personpart pp join rascommit rc on rc.id = pp.id where rc.lotid = @lot)", new { lot = first });
            // Ivan's publication type feeds "Научни публикации" and Petar's (next line) feeds
            // "Студии/монографии", each expected as 1.
            Ras("update publication set typeid = (select id from publicationtype where alias = 'noCitationsJournal') where id in " + Parts("publication"), new { lot = first });
            Ras("update publication set typeid = (select id from publicationtype where alias = 'monographicInterBookOllowTeach') where id in " + Parts("publication"), new { lot = second });
            var area = Query<int>(Ris, "select id from researcharea where code = '4.6'");
            // A result lot tied to area 4.6 and entered with FinishModification; the test expects
            // it as "Патенти" 1.
            var result = Ok(Admin.PostAsync("api/ResultLot", TestServer.Json(new { OrganizationLotId = organization, Name = Unique("Patent"), ResultType = 1, ResultSpecificationType = 1, ResultResearchAreas = new[] { new { ResearchAreaId = area } } })));
            Ok(Admin.PostAsync("api/ResultLot/FinishModification", TestServer.Json(new { LotId = (int)result["LotId"] })));
            // Four funding applications for area 4.6 in the first organisation. The assertions
            // below expect them split into 2, 1 and 0 across the application, refusal and
            // finished-project headers.
            foreach (var (fund, state, year) in new[] { (1, 1, 2020), (1, 1, 2020), (2, 2, 2020), (3, 3, 2019) })
                Query<int>(Ris, "insert into fundingapplication (organizationlotid, researchareaid, fund, state, year) values (@organization, @area, @fund, @state, @year) returning id", new { organization, area, fund, state, year });
            // Both organisation ids are sent under the same key, so they bind as a list.
            var filter = $"PartType=1&OrganizationLotIds={organization}&OrganizationLotIds={other}";

            var faculties = Rows(Sheet(Admin.GetAsync($"api/Report/ExportScientistPreviewFacultyToExcel?OrganizationLotIds={organization}")));
            Assert.Equal((name, "Ivan " + last), (faculties[0]["Организация/Факултет"], faculties[1]["Име на учен"]));

            var directions = Rows(Sheet(Admin.GetAsync("api/Report/ExportScientistPreviewFacultyResearchAreaToExcel?" + filter)));
            // Directions come sorted by code and merged across both organisations.
            Assert.Equal(new[] { "4.5 Математика", "4.6 Информатика и компютърни науки" }, directions.Select(r => r["Област на науката"]));
            var expected = new Dictionary<string, string>
            {
                { "Професионално направление", "4. Природни науки, математика и информатика" }, { "Научни публикации", "1" }, { "Студии/монографии", "1" }, { "Участници", "2" },
                { "Патенти", "1" }, { "Хирш индекс - Scopus", "1" }, { "Хирш индекс - WoS", "0" }, { "Заявления в сесия за компл.", "2" },
                { "Откази от финансиране от НСФ (небюдж.)", "1" }, { "Приключили проекти за финанс. от НСФ (бюдж.)", "0" }, { "Учен положил", "True" }
            };
            // Headers are matched by prefix, and Single requires exactly one header to start with
            // each key. directions[1] is the 4.6 row, where "Участници" 2 counts Ivan and Petar.
            Assert.Equal(expected.Values, expected.Keys.Select(h => directions[1].Single(c => c.Key.StartsWith(h)).Value));
            // With AppType=2, Maria's 4.5 direction drops out.
            Assert.Equal(new[] { "4.6 Информатика и компютърни науки" },
                Rows(Sheet(Admin.GetAsync("api/Report/ExportScientistPreviewFacultyResearchAreaToExcel?AppType=2&" + filter))).Select(r => r["Област на науката"]));
        }

        [Fact]
        public void ResearchAreaExportListsTheScientistsOfTheReport()
        {
            var (organization, name) = Organization();
            var scientist = Unique("Listed");
            RasRegister.Person("Ivan", scientist, institutionId: organization, areaCode: "4.6");
            var response = Admin.PostAsync("api/Report/ScientistPreviewFacultyResearchAreaExport", TestServer.Json(new { PartType = 1, OrganizationLotIds = new[] { organization } }));
            var rows = Rows(Sheet(response));
            // This export's headers are property names. The organisation row has an empty
            // scientist and the scientist row an empty organisation; empty text is mapped to null
            // for the comparison.
            Assert.Equal(new[] { (name, (string)null), (null, "Ivan " + scientist) },
                rows.Select(r => (r["OrganizationName"] == "" ? null : r["OrganizationName"], r["ScientistName"] == "" ? null : r["ScientistName"])));
            Assert.Equal("Професор", rows[1]["AcademicRankDegreeName"]);
        }

        /// <summary>An organisation (or a faculty of one) created and entered through the register.</summary>
        private static (int LotId, string Name) Organization(int? parentLotId = null)
        {
            // A fresh name per call keeps lookups by name unique across tests.
            var name = Unique("Statistics");
            // Passing a parent lot id makes the new organisation a faculty of that parent.
            var lotId = (int)Ok(Admin.PostAsync("api/OrganizationLot", TestServer.Json(new { Name = name, NameAlt = name, IsActive = true, OrganizationLotId = parentLotId })))["LotId"];
            // The register lists an organisation only after FinishModification, so every created
            // lot is finished here.
            Ok(Admin.PostAsync("api/OrganizationLot/FinishModification", TestServer.Json(new { LotId = lotId })));
            return (lotId, name);
        }

        /// <summary>The ids of the entities of a part of the RAS person with lot id @lot.</summary>
        private static string Parts(string entity) =>
            $"(select x.entityid from {entity}part x join rascommit rc on rc.id = x.commitid where rc.lotid = @lot)";

        private static void Ras(string sql, object args)
        {
            // Runs against the RAS database. Parameters such as @lot in Parts come from args.
            using (var connection = new NpgsqlConnection(RasRegister.Database))
                connection.Execute(sql, args);
        }

        private static ExcelWorksheet Sheet(System.Threading.Tasks.Task<HttpResponseMessage> request)
        {
            // Blocks on the request. A failed status fails the assertion with the response body as
            // its message.
            var response = request.Result;
            Assert.True(response.IsSuccessStatusCode, response.Content.ReadAsStringAsync().Result);
            // Only the first worksheet of the download is read.
            return new ExcelPackage(response.Content.ReadAsStreamAsync().Result).Workbook.Worksheets.First();
        }

        /// <summary>The sheet's data rows by header: the sheets of ExcelProcessorReport start in row 3, the others in row 2.</summary>
        private static List<Dictionary<string, string>> Rows(ExcelWorksheet sheet) =>
            Enumerable.Range(2, Math.Max(sheet.Dimension.End.Row - 1, 0)).Where(r => Enumerable.Range(1, sheet.Dimension.End.Column).Any(c => sheet.Cells[r, c].Text != ""))
                .Select(r => Row(sheet, r)).ToList();

        /// <summary>
        /// Row 1 gives the keys. ToDictionary throws if two headers have the same text.
        /// </summary>
        private static Dictionary<string, string> Row(ExcelWorksheet sheet, int row) =>
            Enumerable.Range(1, sheet.Dimension.End.Column).ToDictionary(c => sheet.Cells[1, c].Text, c => sheet.Cells[row, c].Text);

        /// <summary>
        /// Matches by substring in any cell and throws unless exactly one data row matches.
        /// </summary>
        private static Dictionary<string, string> Row(ExcelWorksheet sheet, string text) =>
            Rows(sheet).Single(r => r.Values.Any(v => v.Contains(text)));

        /// <summary>
        /// Scans rows 3 to the last row; an End.Row of 10 checks rows 3 through 10.
        /// </summary>
        private static int RowOf(ExcelWorksheet sheet, string name) =>
            Enumerable.Range(3, sheet.Dimension.End.Row - 2).Single(r => sheet.Cells[r, 2].Text == name);

        /// <summary>
        /// Appends the first 8 hex digits of a new GUID, e.g. "Area" plus 8 characters.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static T Query<T>(string database, string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        /// <summary>
        /// Read throws with the status code and body on failure, and returns null for an empty
        /// body.
        /// </summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();
    }
}
