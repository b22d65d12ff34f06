// Stands in for the EMS document system's HTTP interface (an outside system) as the back end
// calls it: electronic documents' structured data, document views, creating users, the root
// document of a case and the links between register entries and cases, over the ems database
// (the tables EmsDbContext maps plus those of db/ems-servers.sql). Every route needs the caller's
// bearer ticket.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace Servers
{
    internal sealed class EmsServer : HttpStandIn
    {
        private readonly string connectionString;
        private readonly Tickets tickets;

        public EmsServer(string connectionString, Tickets tickets)
        {
            this.connectionString = connectionString;
            this.tickets = tickets;
            Map("GET", "api/ElectronicDocument/byDocId/{docId:int}", Signed(ElectronicDocument));
            Map("GET", "api/docs/{docId:int}", Signed(Document));
            Map("POST", "api/users", Signed(CreateUser));
            Map("GET", "api/DocCaseLink/GetRootDocId/{docId:int}", Signed(RootDocId));
            Map("GET", "api/DocCaseLink/Update", Signed(UpdateDocCaseLink));
        }

        protected override string Name
        {
            get { return "ems"; }
        }

        private Handler Signed(Handler handler)
        {
            return call => tickets.Read(call) == null ? Reply.Unauthorized() : handler(call);
        }

        private IDbConnection Open()
        {
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The structured data of the document's electronic form (an InitialImportLot) with its
        /// DocId set to the document; 404 when the document has none.
        /// </summary>
        private Reply ElectronicDocument(Call call)
        {
            var docId = call.Int("docId").Value;
            using (var connection = Open())
            {
                var structuredData = connection.QuerySingleOrDefault<string>(
                    "select structureddata from electronicdocument where docid = @docId", new { docId });
                if (structuredData == null) return Reply.NotFound();
                var data = JObject.Parse(structuredData);
                data["DocId"] = docId;
                return Reply.Json(data);
            }
        }

        private class DocRow
        {
            public int Id { get; set; }
            public int DocTypeId { get; set; }
            public string RegistrationNumber { get; set; }
            public DateTime? RegDate { get; set; }
            public string DocSubject { get; set; }
            public int DocDirection { get; set; }
            public int DocStatus { get; set; }
        }

        private class CorrespondentRow
        {
            public int DocId { get; set; }
            public int DocCorrespondentType { get; set; }
            public bool? IsDocExchanged { get; set; }
            public int CorrespondentId { get; set; }
            public int CorrespondentType { get; set; }
            public string FirstName { get; set; }
            public string MiddleName { get; set; }
            public string LastName { get; set; }
            public string BgCitizenUin { get; set; }
            public string ForeignerUin { get; set; }
            public DateTime? BirthDate { get; set; }
            public string Name { get; set; }
            public string Uin { get; set; }
            public string LegalEntityName { get; set; }
            public int? CountryId { get; set; }
            public string ContactAddress { get; set; }
            public string ContactPostCode { get; set; }
            public string ContactPhone { get; set; }
            public string Alias { get; set; }
            public bool IsActive { get; set; }
            public int Version { get; set; }
        }

        /// <summary>
        /// The document as the back end's DocDO reads it: type, direction, status, receiving units,
        /// correspondents and files; 404 for an unknown document.
        /// </summary>
        private Reply Document(Call call)
        {
            var docId = call.Int("docId").Value;
            using (var connection = Open())
            {
                var doc = connection.QuerySingleOrDefault<DocRow>(
                    @"select d.id, d.doctypeid, d.registrationnumber, d.regdate, d.docsubject,
                             coalesce(x.docdirection, 1) as docdirection, coalesce(x.docstatus, 1) as docstatus
                      from doc d left join docdetail x on x.docid = d.id where d.id = @docId", new { docId });
                if (doc == null) return Reply.NotFound();

                var docType = connection.QuerySingleOrDefault("select id as \"Id\", name as \"Name\" from doctype where id = @id", new { id = doc.DocTypeId });
                var units = connection.Query(
                    @"select alias as ""Alias"", isactive as ""IsActive"", name as ""Name"", unitid as ""NomValueId"",
                             isprocessed as ""IsProcessed"", docid as ""ForeignKeyId""
                      from docunit where docid = @docId order by id", new { docId });
                var correspondents = connection.Query<CorrespondentRow>(
                    @"select dc.docid, dc.doccorrespondenttype, dc.isdocexchanged, c.*
                      from doccorrespondent dc join correspondent c on c.correspondentid = dc.correspondentid
                      where dc.docid = @docId order by dc.id", new { docId });
                var files = connection.Query(
                    @"select id as ""Id"", docid as ""DocId"", name as ""Name"", docfilekind as ""DocFileKind"", docfileorigintype as ""DocFileOriginType""
                      from docfile where docid = @docId order by id", new { docId });

                return Reply.Json(new
                {
                    DocId = doc.Id,
                    RegistrationNumber = doc.RegistrationNumber,
                    DocType = docType,
                    DocDirection = doc.DocDirection,
                    DocStatus = doc.DocStatus,
                    RegDate = doc.RegDate,
                    DocSubject = doc.DocSubject,
                    DocUnitsTo = units,
                    DocCorrespondents = correspondents.Select(c => new
                    {
                        DocId = c.DocId,
                        CorrespondentId = c.CorrespondentId,
                        Correspondent = new
                        {
                            c.CorrespondentId,
                            c.CorrespondentType,
                            c.FirstName,
                            c.MiddleName,
                            c.LastName,
                            BgCitizenUIN = c.BgCitizenUin,
                            ForeignerUIN = c.ForeignerUin,
                            c.BirthDate,
                            c.Name,
                            c.Uin,
                            c.LegalEntityName,
                            c.CountryId,
                            c.ContactAddress,
                            c.ContactPostCode,
                            c.ContactPhone,
                            c.Alias,
                            c.IsActive,
                            c.Version
                        },
                        DocCorrespondentType = c.DocCorrespondentType,
                        IsDocExchanged = c.IsDocExchanged
                    }).ToList(),
                    DocFiles = files
                });
            }
        }

        private class User
        {
            public int Id { get; set; }
            public int UserId { get; set; }
            public string Username { get; set; }
            public string Fullname { get; set; }
            public string Notes { get; set; }
            public string Email { get; set; }
            public bool IsActive { get; set; }
            public string UserType { get; set; }
            public bool IsLocked { get; set; }
            public int Version { get; set; }
        }

        /// <summary>
        /// Creates the posted user and answers it with its new Id (UserId the same); a user name
        /// already taken gives 409.
        /// </summary>
        private Reply CreateUser(Call call)
        {
            var user = call.Json<User>();
            if (user == null || string.IsNullOrWhiteSpace(user.Username)) return Reply.Error(400, "Username is required.");
            if (string.IsNullOrWhiteSpace(user.UserType)) return Reply.Error(400, "UserType is required.");

            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                var taken = connection.ExecuteScalar<bool>(
                    "select exists (select 1 from \"user\" where lower(username) = lower(@Username))", user, transaction);
                if (taken) return Reply.Error(409, "The user name " + user.Username + " is taken.");

                user.Id = connection.ExecuteScalar<int>(
                    @"insert into ""user"" (version, userid, username, fullname, notes, email, isactive, usertype, islocked)
                      values (0, 0, @Username, @Fullname, @Notes, @Email, @IsActive, @UserType, @IsLocked) returning id",
                    user, transaction);
                connection.Execute("update \"user\" set userid = id where id = @Id", user, transaction);
                transaction.Commit();
                user.UserId = user.Id;
                user.Version = 0;
                return Reply.Json(user);
            }
        }

        /// <summary>
        /// The first document of the case the document belongs to, following parent documents;
        /// the body is the bare id.
        /// </summary>
        private Reply RootDocId(Call call)
        {
            var docId = call.Int("docId").Value;
            using (var connection = Open())
            {
                var rootId = connection.QuerySingleOrDefault<int?>(
                    @"with recursive chain (id, parentdocid, depth) as (
                          select d.id, x.parentdocid, 0 from doc d left join docdetail x on x.docid = d.id where d.id = @docId
                          union all
                          select d.id, x.parentdocid, c.depth + 1 from chain c join doc d on d.id = c.parentdocid
                          left join docdetail x on x.docid = d.id where c.depth < 1000)
                      select id from chain order by depth desc limit 1", new { docId });
                return rootId == null ? Reply.NotFound() : Reply.Json(rootId.Value);
            }
        }

        /// <summary>
        /// Links a register entry (registerName, registerEntryId) to a case (caseId, and docId when
        /// the linked document is not the case's root), or unlinks it when caseId is empty.
        /// </summary>
        private Reply UpdateDocCaseLink(Call call)
        {
            var registerName = call.Query["registerName"];
            var registerEntryId = call.Int("registerEntryId");
            if (string.IsNullOrWhiteSpace(registerName) || !registerEntryId.HasValue)
            {
                return Reply.Error(400, "registerName and registerEntryId are required.");
            }
            var caseId = call.Int("caseId");
            var docId = caseId.HasValue ? call.Int("docId") : null;
            if (!string.IsNullOrEmpty(call.Query["caseId"]) && !caseId.HasValue) return Reply.Error(400, "caseId must be a number.");

            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var id in new[] { caseId, docId }.Where(i => i.HasValue))
                {
                    if (!connection.ExecuteScalar<bool>("select exists (select 1 from doc where id = @id)", new { id }, transaction))
                    {
                        return Reply.Error(404, "No document " + id + ".");
                    }
                }

                var link = new { registerName, registerEntryId, caseId, docId };
                var updated = connection.Execute(
                    @"update doccaselink set caseid = @caseId, docid = @docId
                      where registername = @registerName and registerentryid = @registerEntryId",
                    link, transaction);
                if (updated == 0 && caseId.HasValue)
                {
                    connection.Execute(
                        @"insert into doccaselink (registername, registerentryid, caseid, docid)
                          values (@registerName, @registerEntryId, @caseId, @docId)",
                        link, transaction);
                }
                transaction.Commit();
                return Reply.Json(new { RegisterName = registerName, RegisterEntryId = registerEntryId, CaseId = caseId, DocId = docId });
            }
        }
    }
}
