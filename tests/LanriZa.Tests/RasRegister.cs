/*
 * Seeds the external register's Postgres database with person rows so tests can check how
 * scientist lots link to register persons. Each call opens its own connection and picks a random
 * lot id. It creates one commit for that lot and attaches the person through a personpart row. An
 * optional rank, degree and publication are each inserted and then tied to the same commit through
 * their own part row. The caller gets back the lot id.
 */
using Dapper;
using Npgsql;

namespace LanriZa.Tests
{
    /// <summary>
    /// Persons entered in the RAS register's tables (an outside system's database) as that register
    /// keeps them: a current commit of the person's lot holding the person part and, where given, a
    /// current position at an institution, a doctor's degree and a publication.
    /// </summary>
    public static class RasRegister
    {
        /// <summary>
        /// Same server and port as the Ris string in StartTests, but a separate database.
        /// </summary>
        public const string Database = "Host=127.0.0.1;Port=5433;Database=ras;Username=postgres";

        /// <summary>
        /// System.Random is not thread-safe, so every draw from this shared instance goes through
        /// the lock.
        /// </summary>
        private static readonly System.Random Random = new System.Random();

        /// <summary>Enters the person and gives the person's lot id.</summary>
        public static int Person(string first, string last, string uin = null, int? institutionId = null, string rank = "professor",
            bool doctor = false, string publication = null, int? facultyId = null, string areaCode = null)
        {
            using (var connection = new NpgsqlConnection(Database))
            {
                int lotId;
                // Next's upper bound is exclusive, so lot ids fall in 1000000..2147483646.
                lock (Random) lotId = Random.Next(1000000, int.MaxValue);
                // The returned commit id is reused as the personpart id and as the commitid of
                // every part row below.
                var commitId = connection.QuerySingle<int>("insert into rascommit (lotid, state) values (@lotId, 3) returning id", new { lotId });
                // The name column is first and last joined by a space and trimmed, while the
                // middle name is always the literal 'M'.
                var personId = connection.QuerySingle<int>(@"insert into person (name, firstname, middlename, lastname, uin, isras, isrnd)
                    values (trim(@first || ' ' || @last), @first, 'M', @last, @uin, true, true) returning id", new { first, last, uin });
                connection.Execute("insert into personpart (id, commitid, entityid, state) values (@commitId, @commitId, @personId, 3)", new { commitId, personId });
                if (institutionId.HasValue)
                {
                    // Inserts only if an academicranktype has the given alias; otherwise no row is
                    // returned and QuerySingle throws. The research area resolves to null when
                    // areaCode is null or unmatched, and facultyId fills institutionbyparentid.
                    var rankId = connection.QuerySingle<int>(@"insert into academicrank (academicranktypeid, institutionid, institutionbyparentid, researchareaid, institutionregistertype, iscurrent, isras, isrnd)
                        select id, @institutionId, @facultyId, (select id from researcharea where code = @areaCode), 1, true, true, true from academicranktype where alias = @rank returning id",
                        new { institutionId, rank, facultyId, areaCode });
                    connection.Execute("insert into academicrankpart (commitid, entityid, state) values (@commitId, @rankId, 3)", new { commitId, rankId });
                }
                if (doctor)
                {
                    // institutionId may be null here when a doctor is entered without an
                    // institution.
                    var degreeId = connection.QuerySingle<int>("insert into academicdegree (academicdegreetypeid, institutionid, isras, isrnd) values (1, @institutionId, true, true) returning id", new { institutionId });
                    connection.Execute("insert into academicdegreepart (commitid, entityid, state) values (@commitId, @degreeId, 3)", new { commitId, degreeId });
                }
                if (publication != null)
                {
                    var publicationId = connection.QuerySingle<int>("insert into publication (typeid, originaltitle, year, isras, isrnd) values (1, @publication, 2024, true, true) returning id", new { publication });
                    connection.Execute("insert into publicationpart (commitid, entityid, state) values (@commitId, @publicationId, 3)", new { commitId, publicationId });
                }
                // This is the value the scientist lot's registerdissertationspersonid should hold
                // once linked.
                return lotId;
            }
        }
    }
}
