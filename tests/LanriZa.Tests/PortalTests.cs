/*
 * Drives the public portal end to end through the in-process test server. Each test first creates
 * data, either with an editor or admin client or with anonymous requests, and then checks what
 * anonymous portal calls return. Where it matters, it also reads rows straight from the register
 * database with Dapper. Tests that touch the person register, mail or helpdesk call
 * TestServer.StandIns() first; the feedback test later reads helpdesk tickets as JSON files from a
 * temp folder. Names carry a unique suffix so tests sharing one database can single out their own
 * rows, and every HTTP call blocks on .Result and is read through Ok.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Dapper;
using LanriZa.Portal.Captcha;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace LanriZa.Tests
{
    /// <summary>
    /// The public portal: applications with codes, public search and nomenclatures, previews,
    /// captcha, feedback to the helpdesk and news.
    /// </summary>
    public class PortalTests
    {
        /// <summary>
        /// Connection string of the register database that the direct SQL checks read; each Query
        /// call gets it as its database argument.
        /// </summary>
        private const string Ris = "Host=127.0.0.1;Port=5433;Database=ris;Username=postgres";

        /// <summary>
        /// One generator shared by the whole class. NewUserId locks on it because System.Random is
        /// not thread-safe and other tests may draw from it at the same time.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Posts an application anonymously and follows the returned code to the stored row, its
        /// attachment and the mail sent to the applicant. It then checks that the preview needs a
        /// signed-in user and that CheckUin sees a registered person.
        /// </summary>
        [Fact]
        public void ApplicationIsStoredUnderACodeAndShownByIt()
        {
            TestServer.StandIns();
            // A nine-digit UIN from 100000000 to 999999998, so runs don't collide. The same value
            // is registered as a person further down for the CheckUin check.
            var uin = Random.Next(100000000, 999999999).ToString();
            var application = JsonConvert.SerializeObject(new
            {
                ServiceCode = "2",
                Applicant = new { CorrespondentType = "BulgarianCitizen", FirstName = "Ivan", LastName = "Petrov", Uin = uin, CorrespondentContacts = new[] { new { Email = "ivan@example.org" } } },
                StructuredData = new { Field = "value" },
                AttachedFiles = new[] { new { Name = "cv.pdf", MimeType = "application/pdf", Key = Guid.NewGuid().ToString(), Size = 1200 } }
            });
            // The body of the answer is the application code as a JSON string.
            var code = (string)Ok(TestServer.Anonymous().PostAsync("api/public/Application", Json(application)));

            var stored = Query<dynamic>(Ris, "select * from applicationwithcode where code = @code", new { code });
            // Type 2 matches ServiceCode "2", and the new row is in state 1. The applicant name is
            // the first and last name joined by one space.
            Assert.Equal((1, 2, "ivan@example.org", "Ivan Petrov", uin), ((int)stored.state, (int)stored.type, (string)stored.correspondentemail, (string)stored.applicantname, (string)stored.applicantuin));
            Assert.Equal("cv.pdf", Query<string>(Ris, "select name from attachedfile where applicationid = @id", new { id = (int)stored.id }));
            // The LIKE pattern is '%' followed by the code, so the subject must end with the code.
            // The body must contain the code as well.
            Assert.Contains(code, Query<string>(Ris, @"select e.body from email e join emailaddressee a on a.emailid = e.id
                                                        where a.address = 'ivan@example.org' and e.subject like '%' || @code", new { code }));
            // The preview gives back exactly the posted StructuredData, serialized as compact
            // JSON. An anonymous client asking for the same code gets 401.
            Assert.Equal("{\"Field\":\"value\"}", (string)Ok(Editor(NewUserId()).GetAsync($"api/public/ApplicationPreview/{code}")));
            Assert.Equal(HttpStatusCode.Unauthorized, TestServer.Anonymous().GetAsync($"api/public/ApplicationPreview/{code}").Result.StatusCode);

            // The person must be in the register before CheckUin can answer true. Appending "0"
            // gives a ten-digit UIN that was never registered.
            RasRegister.Person("Ivan", "Petrov", uin);
            Assert.True((bool)Ok(TestServer.Anonymous().GetAsync($"api/public/CheckUin/{uin}"))["Exists"]);
            Assert.False((bool)Ok(TestServer.Anonymous().GetAsync($"api/public/CheckUin/{uin}0"))["Exists"]);
        }

        /// <summary>
        /// Enters an organisation as an editor and finishes its lot, then finds it through each
        /// anonymous search and nomenclature route shown.
        /// </summary>
        [Fact]
        public void PublicSearchAndNomenclatureFindEnteredOrganisations()
        {
            var client = Editor(NewUserId());
            var name = Unique("Institute");
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name + " EN", Uic = "175000002", IsActive = true })));
            int lotId = (int)created["LotId"], number = (int)created["Lot"]["Number"];
            Finish(client, lotId);

            var portal = TestServer.Anonymous();
            // The search is sent the lower-cased name and still finds the lot. Because the name is
            // unique, exactly one hit is expected.
            var found = Ok(portal.PostAsync("api/Public/Search/Organization", Json(new { OrganizationName = name.ToLowerInvariant(), Offset = 0, Limit = 10 })));
            Assert.Equal((1, lotId), ((int)found["TotalCount"], (int)found["Result"].Single()["LotId"]));

            // The textFilter value is the raw name with its space, put into the URL without
            // explicit escaping.
            var page = Ok(portal.GetAsync($"api/Public/OrganizationNomenclature/MultiSelect?textFilter={name}"));
            Assert.Equal((1, name), ((int)page["TotalCount"], (string)page["Result"].Single()["OrganizationBasicPart"]["Entity"]["Name"]));
            Assert.Equal(lotId, (int)Ok(portal.GetAsync($"api/Public/OrganizationNomenclature/{lotId}"))["LotId"]);
            // The LotNumber route answers with pairs of lot id and name. With the unique name,
            // only this lot is expected.
            Assert.Equal(new[] { (lotId, name) }, Ok(portal.GetAsync($"api/Public/OrganizationNomenclature/LotNumber?textFilter={name}")).Select(l => ((int)l["LotId"], (string)l["Name"])));
            // The plain nomenclature route also matches on the lot number. Other lots may match
            // the number too, so only containment is checked.
            Assert.Contains(Ok(portal.GetAsync($"api/Public/OrganizationNomenclature?textFilter={number}")), c => (int)c["LotId"] == lotId);
            // An upper-cased name still matches, so this route ignores case.
            Assert.Contains(Ok(portal.GetAsync($"api/Public/OrganizationNomenclature?textFilter={name.ToUpperInvariant()}")), c => (int)c["LotId"] == lotId);
        }

        [Fact]
        public void PreviewsShowTheActualOrganisationAndTheRasScientist()
        {
            TestServer.StandIns();
            var client = Editor(NewUserId());
            var name = Unique("Institute");
            var created = Ok(client.PostAsync("api/OrganizationLot", Json(new { Name = name, NameAlt = name + " EN", IsActive = true })));
            int lotId = (int)created["LotId"];
            Finish(client, lotId);

            var preview = Ok(TestServer.Anonymous().GetAsync($"api/Public/OrganizationPreview/{lotId}"));
            Assert.Equal(name, (string)preview["OrganizationBasicPreview"]["OrganizationBasic"]["Name"]);

            // Person returns the id of the registered person, which is what the scientist
            // nomenclature route takes. The shown name is first and last name joined by a space.
            var personId = RasRegister.Person("Maria", "Ivanova");
            Assert.Equal("Maria Ivanova", (string)Ok(TestServer.Anonymous().GetAsync($"api/Public/PublicScientist/Nomenclature/{personId}"))["Name"]);
        }

        /// <summary>
        /// Draws a captcha and checks that one captcha serves only one feedback attempt. A correct
        /// answer files a helpdesk ticket and removes the captcha.
        /// </summary>
        [Fact]
        public void CaptchaIsDrawnAndAnsweredOnceForFeedback()
        {
            TestServer.StandIns();
            var portal = TestServer.Anonymous();
            // The guid names a captcha cached on the server, drawn at the given width and height.
            var guid = (string)Ok(portal.GetAsync("api/Public/Captcha/Guid?width=140&height=35"));
            var image = portal.GetAsync($"api/Public/Captcha/Image?guid={guid}").Result;
            Assert.Equal("image/gif", image.Content.Headers.ContentType.MediaType);
            // A GIF file starts with the ASCII signature "GIF", so the first three bytes are
            // compared with it.
            Assert.Equal("GIF", System.Text.Encoding.ASCII.GetString(image.Content.ReadAsByteArrayAsync().Result, 0, 3));

            // The test shares the process with the server, so it reads the expected answer
            // straight from the static captcha cache.
            var text = CaptchaImage.GetCachedCaptcha(guid).Text;
            var description = Unique("The search is slow");
            var feedback = new { Subject = 3, Description = description, Name = "Ivan", Email = "ivan@example.org" };
            // A wrong code is refused first. After that even the right code for the same guid is
            // refused, so one attempt uses the captcha up.
            Assert.Equal(HttpStatusCode.BadRequest, portal.PostAsync($"api/Public/Feedback?Guid={guid}&Code=WRONG", Json(feedback)).Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, portal.PostAsync($"api/Public/Feedback?Guid={guid}&Code={text}", Json(feedback)).Result.StatusCode);

            // A fresh captcha is needed before the post can succeed.
            guid = (string)Ok(portal.GetAsync("api/Public/Captcha/Guid?width=140&height=35"));
            text = CaptchaImage.GetCachedCaptcha(guid).Text;
            Assert.Equal(HttpStatusCode.OK, portal.PostAsync($"api/Public/Feedback?Guid={guid}&Code={text}", Json(feedback)).Result.StatusCode);
            var folder = Path.Combine(Path.GetTempPath(), "lanriza-stand-ins", "helpdesk");
            // Helpdesk tickets land as unit-*.json files. The unique description picks out this
            // test's ticket among files left by earlier runs.
            var ticket = Directory.GetFiles(folder, "unit-*.json").Select(f => JObject.Parse(File.ReadAllText(f))).Single(t => (string)t["Description"] == description);
            // The ticket name is built from the label of subject 3 and the sender's name, and the
            // issuer email is the sender's.
            Assert.Equal(("Съобщение за: 'Технически проблем' от Ivan", "ivan@example.org"), ((string)ticket["Name"], (string)ticket["IssuerEmail"]));
            // Once answered correctly, the captcha is gone from the cache, so its image gives 404.
            Assert.Equal(HttpStatusCode.NotFound, portal.GetAsync($"api/Public/Captcha/Image?guid={guid}").Result.StatusCode);
        }

        /// <summary>
        /// Takes one news item through creation, a status change, an edit, portal search and
        /// deletion, with every portal search behind a captcha.
        /// </summary>
        [Fact]
        public void NewsIsWrittenPublishedAndFoundOnThePortal()
        {
            var admin = TestServer.Admin();
            var title = Unique("Grants");
            // Created with NewsStatus 1 and a publish date of now.
            var news = Ok(admin.PostAsync("api/news", Json(new { Title = title + " announced", Description = "text", NewsStatus = 1, PublishDate = DateTime.Now })));
            int id = (int)news["Id"];
            var portal = TestServer.Anonymous();
            // Each portal news search uses a captcha up, so this local function fetches a new one
            // and builds the query string with its correct code.
            string Captcha()
            {
                var guid = (string)Ok(portal.GetAsync("api/Public/Captcha/Guid?width=140&height=35"));
                return $"?Guid={guid}&Code={CaptchaImage.GetCachedCaptcha(guid).Text}";
            }
            // Without the captcha parameters the search is a 400.
            Assert.Equal(HttpStatusCode.BadRequest, portal.PostAsync("api/Public/News/search", Json(title)).Result.StatusCode);
            // Even with a valid captcha, a search finds nothing while the item has status 1.
            Assert.Empty(Ok(portal.PostAsync("api/Public/News/search" + Captcha(), Json(title))));

            // changeStatus answers with the new status, 2.
            Assert.Equal(2, (int)Ok(admin.PutAsync($"api/news/{id}/changeStatus", Json(2))));
            // The PUT also sends NewsStatus 3, yet the row below still has status 2 while its
            // description has changed. This endpoint leaves the status as it is.
            Ok(admin.PutAsync($"api/news/{id}", Json(new { Title = title + " opened", Description = "new text", NewsStatus = 3 })));
            // The search text has an extra word, "x", that is not in the title, and it still finds
            // exactly this item under its new title.
            Assert.Equal(new[] { (id, title + " opened") }, Ok(portal.PostAsync("api/Public/News/search" + Captcha(), Json(title + " x"))).Select(n => ((int)n["Id"], (string)n["Title"])));
            Assert.Equal((2, "new text"), Query<(int, string)>(Ris, "select newsstatus, description from news where id = @id", new { id }));
            Assert.Contains(Ok(admin.PostAsync("api/news/filtered", Json(new { NewsStatus = 2 }))), n => (int)n["Id"] == id);
            // count caps the number of items in the summary.
            Assert.True(Ok(portal.GetAsync("api/Public/News/summary?count=3")).Count() <= 3);

            // A user with only read rights cannot delete. The admin's delete answers 204, and the
            // row is then gone.
            var reader = TestServer.As("emsUser", NewUserId(), "registerRnd#read");
            Assert.NotEqual(HttpStatusCode.OK, reader.DeleteAsync($"api/news/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, admin.DeleteAsync($"api/news/{id}").Result.StatusCode);
            Assert.Null(Query<int?>(Ris, "select id from news where id = @id", new { id }));
        }


        /// <summary>
        /// Checks that the programme search filters on the purpose's start date, and that previews
        /// of a programme and of a financed organisation work with their optional sections left
        /// empty.
        /// </summary>
        [Fact]
        public void ProgrammesAreFoundByTheirDatesAndPreviewedWithoutOptionalSections()
        {
            var client = Editor(NewUserId());
            var name = Unique("Programme");
            var funder = (int)Ok(client.PostAsync("api/FinancingOrganizationLot", Json(new { Name = name + " funder", NameAlt = name, IsActive = true })))["LotId"];
            Ok(client.PostAsync("api/FinancingOrganizationLot/FinishModification", Json(new { LotId = funder })));
            var dated = Ok(client.PostAsync("api/ProgramLot", Json(new { Name = name + " dated", FinancingOrganizationLotId = funder })));
            // Only the "dated" programme gets a purpose. Its duration starts 2021-03-01, inside
            // the 2021 window searched below.
            Ok(client.PostAsync($"api/ProgramCommit/ProgramPurpose/{(int)dated["Id"]}", Json(new { Description = "aims", DurationDateFrom = "2021-03-01", DurationDateTo = "2024-12-31" })));
            // The "bare" programme has no purpose, so the date search must not return it.
            var bare = (int)Ok(client.PostAsync("api/ProgramLot", Json(new { Name = name + " bare", FinancingOrganizationLotId = funder })))["LotId"];
            // Both programme lots are finished before the portal is asked.
            foreach (var lot in new[] { (int)dated["LotId"], bare })
                Ok(client.PostAsync("api/ProgramLot/FinishModification", Json(new { LotId = lot })));

            var portal = TestServer.Anonymous();
            var found = Ok(portal.PostAsync("api/Public/Search/Program", Json(new { ProgramName = name, StartDateFrom = "2021-01-01", StartDateTo = "2021-12-31", Offset = 0, Limit = 10 })));
            Assert.Equal(new[] { (int)dated["LotId"] }, found["Result"].Select(c => (int)c["LotId"]));

            var preview = Ok(portal.GetAsync($"api/Public/ProgramPreview/{bare}"));
            Assert.Equal((name + " bare", name + " funder"), ((string)preview["ProgramBasicPreview"]["ProgramBasic"]["Name"], (string)preview["ProgramBasicPreview"]["FinancingOrganizationBasic"]["Name"]));
            // A programme without a purpose previews with ProgramPurpose as a JSON null, not a
            // missing key.
            Assert.Equal(JTokenType.Null, preview["ProgramPurpose"].Type);

            var financed = (int)Ok(client.PostAsync("api/FinancedOrganizationLot", Json(new { Name = name + " financed", NameAlt = name })))["LotId"];
            Ok(client.PostAsync("api/FinancedOrganizationLot/FinishModification", Json(new { LotId = financed })));
            var financedPreview = Ok(portal.GetAsync($"api/Public/FinancedOrganizationPreview/{financed}"));
            // A financed organisation with nothing entered under financing previews with an empty
            // FinancedOrganizationFinancing list.
            Assert.Equal((name + " financed", 0), ((string)financedPreview["FinancedOrganizationBasic"]["Name"], financedPreview["FinancedOrganizationFinancing"].Count()));
        }

        /// <summary>
        /// A client signed in as an emsUser with read and edit rights on the register.
        /// </summary>
        private static HttpClient Editor(int userId) => TestServer.As("emsUser", userId, "registerRnd#read", "registerRnd#edit");

        /// <summary>
        /// Closes the open modification of an organisation lot; the tests do this before asking the
        /// portal about the lot.
        /// </summary>
        private static void Finish(HttpClient client, int lotId) =>
            Ok(client.PostAsync("api/OrganizationLot/FinishModification", Json(new { LotId = lotId })));

        private static HttpContent Json(object value) => TestServer.Json(value);

        /// <summary>
        /// Appends the first ten hex digits of a new GUID, so each run makes names that its checks
        /// can match on alone.
        /// </summary>
        private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// A random id from 1000000 to int.MaxValue - 1, so each call acts as a new user.
        /// </summary>
        private static int NewUserId()
        {
            lock (Random) return Random.Next(1000000, int.MaxValue);
        }

        /// <summary>
        /// Opens a new connection per query. QuerySingleOrDefault gives default(T) when no row
        /// comes back, which is null for reference or nullable types, and throws on more than one
        /// row.
        /// </summary>
        private static T Query<T>(string database, string sql, object args = null)
        {
            using (var connection = new NpgsqlConnection(database))
                return connection.QuerySingleOrDefault<T>(sql, args);
        }

        /// <summary>The answer's body; the status and body are shown when it is no success.</summary>
        private static JToken Ok(System.Threading.Tasks.Task<HttpResponseMessage> request) => request.Result.Read();
    }
}
