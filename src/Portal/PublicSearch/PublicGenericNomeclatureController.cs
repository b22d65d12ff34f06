/*
 * Serves public, read-only HTTP lookups over one commit type together with its lot, part and
 * entity, each reached by joining tables named after the generic type arguments. The list
 * endpoints build a base SQL statement in GetQuery, optionally derive a count query from it, then
 * append paging and run it through ExecuteQuery. ExecuteQuery uses Dapper multi-mapping to turn
 * each joined row back into a commit object graph. Get fetches the commit for one lot id with its
 * own query. Only commits whose State equals the Active or ActualWithModification value are
 * returned.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.Dtos;
using System;
using System.Collections.Generic;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Web.Http;

namespace LanriZa.Portal.PublicSearch
{
    internal class LotDto
    {
        public string Id { get; set; }

        public int LotId { get; set; }

        public string LotNumber { get; set; }

        public string Name { get; set; }

        public string NameAlt { get; set; }
    }

    /// <summary>
    /// Table names come from the type names of TCommit, TLot, TPart and TEntity. TCommit must
    /// expose a property named exactly like TPart, and the list endpoints also need one named Lot,
    /// because the mapping sets them by reflection.
    /// </summary>
    public class PublicGenericNomeclatureController<TCommit, TLot, TPart, TEntity> : ApiController
        where TCommit : Commit
        where TLot : Lot
        where TPart : SinglePart<TEntity>
        where TEntity : Entity
    {
        [Route("MultiSelect")]
        public virtual IHttpActionResult GetMultiselectNomenclatures([FromUri]string textFilter = null, [FromUri]int? offset = 0, [FromUri]int? limit = 10)
        {
            //get the query
            string query = GetQuery(textFilter);

            // The count query is cut from the base query before paging is appended, so it never
            // carries ORDER BY or OFFSET. Substring(8) drops the eight characters of "select *",
            // so "select * from X c ..." becomes "SELECT COUNT(*)  from X c ...".
            string totalCountQuery = "SELECT COUNT(*) " + query.Substring(8);

            query = AppendPaging(query, offset, limit);

            //data connection
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // get the lot entities
                List<TCommit> lots = ExecuteQuery(connection, query, offset.Value, limit.Value, textFilter).ToList();

                // Binds the same Filter parameter as the page query, so the total counts every
                // matching row and not just the returned page.
                int totalCount = connection.ExecuteScalar<int>(totalCountQuery, new { Filter = textFilter });

                SearchResultDto<TCommit> searchResult = new SearchResultDto<TCommit>
                {
                    TotalCount = totalCount,
                    Result = lots
                };

                return Ok(searchResult);
            }
        }

        /// <summary>
        /// Runs the same filtered, paged query as MultiSelect but returns the bare list without a
        /// total count.
        /// </summary>
        [Route("")]
        public virtual IHttpActionResult GetNomenclatures([FromUri]string textFilter = null, [FromUri]int? offset = 0, [FromUri]int? limit = 10)
        {
            //get the query
            string query = GetQuery(textFilter);

            query = AppendPaging(query, offset, limit);

            //data connection
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // get the lot entities
                List<TCommit> lots = ExecuteQuery(connection, query, offset.Value, limit.Value, textFilter).ToList();

                return Ok(lots);
            }
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Matches on c.LotId rather than the commit's own Id, and has no lot join, so the
            // returned commit gets no Lot assigned.
            var queryWithAllClauses = $@" select * from {typeof(TCommit).Name} c
                            left join {typeof(TPart).Name} p on c.Id = p.Id
                            left join {typeof(TEntity).Name} e on p.EntityId = e.Id
                            where c.LotId = @Id and
                                  (c.State = {(int)PartState.Active} or
                                  c.State = {(int)CommitState.ActualWithModification})";

            // Create a Dapper connection
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                var res = connection.Query<TCommit, TPart, TEntity, TCommit>(
                queryWithAllClauses,
               (commit, part, entity) =>
               {
                   part.Entity = entity;
                   commit.GetType().GetProperty($"{typeof(TPart).Name}")
                                        .SetValue(commit, part);
                   return commit;
               }, new { Id = id });

                // SingleOrDefault throws if more than one matching row exists for the lot.
                var result = res.SingleOrDefault();
                if (result == null)
                {
                    return NotFound();
                }

                return Ok(result);
            }
        }

        private string GetQuery(string textFilter = null)
        {
            string query = $@"select * from {typeof(TCommit).Name} c
                            left join {typeof(TLot).Name} l on c.LotId = l.Id
                            left join {typeof(TPart).Name} p on c.Id = p.Id
                            left join {typeof(TEntity).Name} e on p.EntityId = e.Id
                            where (c.State = {(int)PartState.Active} or
                                  c.State = {(int)CommitState.ActualWithModification}) ";

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // The text goes in as the @Filter parameter rather than being spliced into the
                // SQL, and matches either the entity name or the lot number cast to text; for
                // example, filter "12" matches lot number 4123.
                query += " AND (e.Name LIKE '%' + @Filter + '%' OR (CAST(l.Number AS varchar(50)) LIKE '%' + @Filter + '%'))";
            }

            return query;
        }

        private string AppendPaging(string query, int? offset = 0, int? limit = 10)
        {
            // Rows are paged in entity-name order, with @Offset and @Limit bound later in
            // ExecuteQuery; offset 20 with limit 10 returns rows 21 to 30.
            query += @" ORDER BY e.Name
                            OFFSET @Offset ROWS
                            FETCH NEXT @Limit ROWS ONLY";
            return query;
        }

        private IEnumerable<TCommit> ExecuteQuery(SqlConnection connection, string query, int offset, int limit, string textFilter = null)
        {
            // Dapper splits each row into the four objects at columns named Id by default. The
            // callback then attaches the entity to the part, and the part and lot to the commit.
            return connection.Query<TCommit, TLot, TPart, TEntity, TCommit>(
                query, (commit, lot, part, entity) =>
                {
                    part.Entity = entity;
                    commit.GetType().GetProperty($"{typeof(TPart).Name}")
                                         .SetValue(commit, part);
                    commit.GetType().GetProperty($"Lot")
                                         .SetValue(commit, lot);
                    return commit;
                }, new { Filter = textFilter, Offset = offset, Limit = limit });
        }
    }
}
