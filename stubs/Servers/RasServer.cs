// Stands in for the RAS register's HTTP interface (the register of academic staff, an outside
// system) as the back end calls it: person reference lists, the person nomenclature, portal
// applications with codes, the personal number check and the import of authorized
// representatives, all over the ras database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    internal sealed class RasServer : HttpStandIn
    {
        /// <summary>
        /// The person reference lists the register serves, by the name the caller puts in the path.
        /// </summary>
        private static readonly Dictionary<string, string> PersonLists = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AcademicRank", "academicranktype" },
            { "AcademicDegree", "academicdegreetype" }
        };

        private const string CodeCharacters = "ABCDEFGHIJKLMNPQRSTUVWXYZ123456789";
        private const int CodeLength = 10;

        private readonly RasStore store;
        private readonly Tickets tickets;

        public RasServer(RasStore store, Tickets tickets)
        {
            this.store = store;
            this.tickets = tickets;
            Map("GET", "api/Nomenclatures/Person/{name}", PersonList);
            Map("GET", "api/RndCommitNomenclature", Persons);
            Map("GET", "api/RndCommitNomenclature/GetByNumber/{number:int}", PersonByNumber);
            Map("GET", "api/RndCommitNomenclature/{id:int}", PersonById);
            Map("POST", "api/Public/Application", CreateApplication);
            Map("GET", "api/Public/ApplicationPreview/{code}", ApplicationPreview);
            Map("GET", "api/Public/CheckUin/{uin}", CheckUin);
            Map("POST", "api/EmsApplication/Rnd/ImportAuthorizedRepresentatives", ImportAuthorizedRepresentatives);
        }

        protected override string Name
        {
            get { return "ras"; }
        }

        /// <summary>
        /// Active items of one list whose name or alternative name holds textFilter, in view order,
        /// as {TotalCount, Result}.
        /// </summary>
        private Reply PersonList(Call call)
        {
            string table;
            if (!PersonLists.TryGetValue(call.Values["name"], out table)) return Reply.NotFound();

            var text = call.Query["textFilter"] ?? "";
            var limit = call.Int("limit") ?? 10;
            var offset = call.Int("offset") ?? 0;
            var where = " where isactive and (@text = '' or strpos(lower(name), lower(@text)) > 0 or strpos(lower(coalesce(namealt, '')), lower(@text)) > 0)";

            using (var connection = store.Open())
            {
                var totalCount = connection.ExecuteScalar<int>("select count(*) from " + table + where, new { text });
                var rows = connection.Query<RasStore.NomRow>(
                    "select * from " + table + where + " order by vieworder, name, id limit @limit offset @offset",
                    new { text, limit = Math.Max(limit, 0), offset = Math.Max(offset, 0) }).ToList();
                return Reply.Json(new { TotalCount = totalCount, Result = rows });
            }
        }

        /// <summary>
        /// Persons whose name or register number matches textFilter. With organizationLotId only
        /// the active ones holding a current position there, and with isParentOrganization=True also at its
        /// sub-units. Positions and degrees come along with hasAdditionalParts=True or
        /// organizationScientistsWithParents=True; the latter also resolves their institutions.
        /// </summary>
        private Reply Persons(Call call)
        {
            var text = (call.Query["textFilter"] ?? "").Trim();
            var limit = call.Int("limit") ?? 10;
            var offset = call.Int("offset") ?? 0;
            var organizationLotId = call.Int("organizationLotId");
            var withSubUnits = call.Bool("isParentOrganization") == true;
            var withParents = call.Bool("organizationScientistsWithParents") == true;
            var withParts = call.Bool("hasAdditionalParts") == true || withParents;

            var query = new RasStore.PersonQuery();
            if (text.Length > 0)
            {
                query.Add("(strpos(lower(p.name), lower(@text)) > 0 or strpos(lower(coalesce(p.namealt, '')), lower(@text)) > 0 or p.lotnumber::text = @text)", new { text });
            }
            if (organizationLotId.HasValue)
            {
                query.Add(@"p.isactive and exists (select 1 from " + RasStore.Parts("academicrank", "r") + @" left join institution i on i.id = r.institutionid
                            where rp.commitid = p.commitid and r.iscurrent
                              and (r.institutionid = @organizationLotId or (@withSubUnits and coalesce(r.institutionbyparentid, i.parentid) = @organizationLotId)))",
                    new { organizationLotId, withSubUnits });
            }

            using (var connection = store.Open())
            {
                int totalCount;
                var persons = store.FindPersons(connection, query, Math.Max(offset, 0), limit, out totalCount);
                return Reply.Json(store.NomenclatureItems(connection, persons, withParts, withParents));
            }
        }

        private Reply PersonById(Call call)
        {
            return Person("id", call.Int("id").Value);
        }

        private Reply PersonByNumber(Call call)
        {
            return Person("lotnumber", call.Int("number").Value);
        }

        private Reply Person(string column, int value)
        {
            using (var connection = store.Open())
            {
                var person = store.GetPerson(connection, column, value);
                if (person == null) return Reply.NotFound();
                return Reply.Json(store.NomenclatureItems(connection, new List<RasStore.PersonRow> { person }, true, true).Single());
            }
        }

        private class PortalApplication
        {
            public string ElectronicServiceUri { get; set; }
            public string ServiceCode { get; set; }
            public string ParentDocNumber { get; set; }
            public JToken Applicant { get; set; }
            public JToken Representative { get; set; }
            public JToken StructuredData { get; set; }
            public JToken AttachedFiles { get; set; }
        }

        /// <summary>
        /// Keeps the posted application under a new code of 10 different characters and answers
        /// {Code}.
        /// </summary>
        private Reply CreateApplication(Call call)
        {
            var application = call.Json<PortalApplication>();
            if (application == null || application.StructuredData == null || application.StructuredData.Type == JTokenType.Null)
            {
                return Reply.Error(400, "The application has no structured data.");
            }

            using (var connection = store.Open())
            {
                while (true)
                {
                    var code = GenerateCode();
                    var inserted = connection.Execute(
                        @"insert into application (code, electronicserviceuri, servicecode, parentdocnumber, applicant, representative, structureddata, attachedfiles, submissiondate)
                          values (@code, @ElectronicServiceUri, @ServiceCode, @ParentDocNumber, @applicant, @representative, @structuredData, @attachedFiles, now())
                          on conflict (code) do nothing",
                        new
                        {
                            code,
                            application.ElectronicServiceUri,
                            application.ServiceCode,
                            application.ParentDocNumber,
                            applicant = Text(application.Applicant),
                            representative = Text(application.Representative),
                            structuredData = Text(application.StructuredData),
                            attachedFiles = Text(application.AttachedFiles)
                        });
                    if (inserted == 1) return Reply.Json(new { Code = code });
                }
            }
        }

        private static string Text(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        private static string GenerateCode()
        {
            var characters = CodeCharacters.ToList();
            var code = new char[CodeLength];
            using (var random = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                for (var i = 0; i < CodeLength; i++)
                {
                    random.GetBytes(bytes);
                    var index = (int)(BitConverter.ToUInt32(bytes, 0) % (uint)characters.Count);
                    code[i] = characters[index];
                    characters.RemoveAt(index);
                }
            }
            return new string(code);
        }

        /// <summary>
        /// The structured data of the application with this code, as a string: {Code, StructuredData}.
        /// </summary>
        private Reply ApplicationPreview(Call call)
        {
            using (var connection = store.Open())
            {
                var code = call.Values["code"];
                var structuredData = connection.QuerySingleOrDefault<string>("select structureddata from application where code = @code", new { code });
                if (structuredData == null) return Reply.NotFound();
                return Reply.Json(new { Code = code, StructuredData = structuredData });
            }
        }

        /// <summary>
        /// Whether a person with this personal number is in the register: {Exists}.
        /// </summary>
        private Reply CheckUin(Call call)
        {
            using (var connection = store.Open())
            {
                var uin = (call.Values["uin"] ?? "").Trim();
                var exists = uin.Length > 0 && connection.ExecuteScalar<bool>("select exists (select 1 from " + RasStore.Persons + " where p.uin = @uin)", new { uin });
                return Reply.Json(new { Exists = exists });
            }
        }

        private class RepresentativeImport
        {
            public List<Representative> Data { get; set; }
        }

        private class Representative
        {
            public string Email { get; set; }
            public string Phone { get; set; }
            public string FullName { get; set; }
            public int RelatedEntityId { get; set; }
            public int RepresentativeType { get; set; }
            public int? State { get; set; }
        }

        /// <summary>
        /// Needs the caller's bearer ticket. Each item names a person by register number
        /// (RelatedEntityId): State 1 adds the representative to the person (or updates the active
        /// one with the same e-mail), State 2 erases it, no state leaves it. All or nothing: an
        /// unknown person or an item without e-mail refuses the whole import with 400.
        /// </summary>
        private Reply ImportAuthorizedRepresentatives(Call call)
        {
            if (tickets.Read(call) == null) return Reply.Unauthorized();

            var import = call.Json<RepresentativeImport>();
            if (import == null || import.Data == null) return Reply.Error(400, "Data is required.");

            var added = 0;
            var erased = 0;
            using (var connection = store.Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var item in import.Data.Where(i => i.State.HasValue))
                {
                    if (string.IsNullOrWhiteSpace(item.Email)) return Reply.Error(400, "Every representative needs an e-mail.");

                    var personId = connection.QuerySingleOrDefault<int?>(
                        "select p.id from " + RasStore.Persons + " where p.lotnumber = @number", new { number = item.RelatedEntityId }, transaction);
                    if (personId == null) return Reply.Error(400, "No person with number " + item.RelatedEntityId + ".");

                    var parameters = new
                    {
                        personId,
                        email = item.Email.Trim(),
                        fullName = item.FullName,
                        phone = item.Phone,
                        type = item.RepresentativeType
                    };
                    if (item.State == 1)
                    {
                        var updated = connection.Execute(
                            @"update authorizedrepresentative set fullname = @fullName, phone = @phone, representativetype = @type
                              where personid = @personId and lower(email) = lower(@email) and isactive",
                            parameters, transaction);
                        if (updated == 0)
                        {
                            connection.Execute(
                                @"insert into authorizedrepresentative (personid, email, fullname, phone, representativetype, isactive, createdate)
                                  values (@personId, @email, @fullName, @phone, @type, true, now())",
                                parameters, transaction);
                        }
                        added++;
                    }
                    else if (item.State == 2)
                    {
                        erased += connection.Execute(
                            @"update authorizedrepresentative set isactive = false, erasedate = now()
                              where personid = @personId and lower(email) = lower(@email) and isactive",
                            parameters, transaction);
                    }
                    else
                    {
                        return Reply.Error(400, "Unknown representative state " + item.State + ".");
                    }
                }
                transaction.Commit();
            }
            return Reply.Json(new { Added = added, Erased = erased });
        }
    }
}
