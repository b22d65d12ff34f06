/*
 * Exposes GET endpoints that return pages of lot numbers and names for several nomenclature kinds,
 * each controller under its own route prefix. Four controllers (organization, financing
 * organization, complex, financed organization) run the same query against their own models. The
 * query joins commits to lots, basic parts and basic entities, and keeps only commits in the
 * Creating or Accepted state. It then applies an optional text filter and pages the rows
 * newest-first, and Dapper splits each row into the four models before a lambda flattens them into
 * a LotDto. The scientist controller hands filtering and paging to an injected service, and the
 * project, program and competition controllers add only a route prefix and type arguments for the
 * shared generic base.
 */
using AbInfrastructure.EntityData;
using Dapper;
using Microsoft.Owin.Security.OAuth;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Configuration;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.ProjectModule.Models;
using System;
using System.Net.Http;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using LanriZa.Lots.ScientistModule;
using System.Threading.Tasks;
using System.Linq.Expressions;
using LanriZa.ProgramModule.Models;
using LanriZa.CompetitionModule.Models;
using LanriZa.ComplexModule.Models;
using LotState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Portal.PublicSearch
{
    /// <summary>
    /// The four type arguments name the commit, lot, part and entity models; the query below also
    /// uses their class names as table names.
    /// </summary>
    [RoutePrefix("api/Public/OrganizationNomenclature")]
    public class PublicOrganizationController : PublicGenericNomeclatureController<OrganizationCommit, OrganizationLot, OrganizationBasicPart, OrganizationBasic>
    {
        /// <summary>
        /// Serves api/Public/OrganizationNomenclature/LotNumber; offset and limit default to 0 and
        /// 10 when absent from the query string.
        /// </summary>
        [HttpGet]
        [Route("LotNumber")]
        public IHttpActionResult GetOrganizationLotNumbers(
            [FromUri]string textFilter = null,
            [FromUri]int? offset = 0,
            [FromUri]int? limit = 10)
        {

            // Tables are named by typeof(...).Name, so each table must match its model class name.
            // The part row shares its Id with the commit (p.Id = c.Id), and the state enum values
            // are cast to int and written into the SQL text.
            var sql = $@"select * from {typeof(OrganizationCommit).Name} c
                            left join {typeof(OrganizationLot).Name} l on c.LotId = l.Id
                            left join {typeof(OrganizationBasicPart).Name} p on c.Id = p.Id
                            left join {typeof(OrganizationBasic).Name} e on p.EntityId = e.Id
                            where (c.State = {(int)LotState.Creating} or
                                  c.State = {(int)LotState.Accepted})";

            // A null, empty or whitespace-only filter adds no condition, so every Creating or
            // Accepted commit is paged.
            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Substring match on entity name or lot number; the text is bound as @Filter, not
                // concatenated, but any % or _ inside it still act as LIKE wildcards. For filter
                // "12", a lot whose number contains 12 matches.
                sql += " AND (e.Name LIKE '%' + @Filter + '%' OR l.Number LIKE '%' + @Filter + '%')";
            }


            var countSql = "SELECT COUNT(*) " + sql.Substring(8);

            // SQL Server's OFFSET/FETCH requires an ORDER BY; descending commit Id puts the newest
            // first. Example: offset 20, limit 10 returns the 21st through 30th matching rows.
            sql += $@" ORDER BY c.Id DESC
                            OFFSET {offset} ROWS
                            FETCH NEXT {limit} ROWS ONLY";

            // One connection per request; Dapper's Query buffers by default, so rows are read
            // before the using block disposes the connection.
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Dapper splits each row at every column named Id into commit, lot, part and
                // entity, in the join order of select *. Only lot and entity feed the DTO, and Id
                // and LotNumber both carry the lot number as text.
                var queryResponse = connection.Query<OrganizationCommit, OrganizationLot, OrganizationBasicPart, OrganizationBasic, LotDto>(
                    sql,
                    (commit, lot, part, entity) => new LotDto
                    {
                        Id = Convert.ToString(lot.Number),
                        LotId = lot.Id,
                        LotNumber = Convert.ToString(lot.Number),
                        Name = entity.Name,
                        NameAlt = entity.NameAlt,
                    },
                    new { Filter = new DbString { Value = textFilter } }
                );

                // Returns 200 with the list of LotDto for this page.
                return Ok(queryResponse);
            }
        }
    }
    
    /// <summary>
    /// Declares no members; the prefix and type arguments alone configure the generic base for
    /// projects.
    /// </summary>
    [RoutePrefix("api/Public/ProjectNomenclature")]
    public class ProjectNomenclatureController : PublicGenericNomeclatureController<ProjectCommit, ProjectLot, ProjectBasicPart, ProjectBasic>
    {
    }

    [RoutePrefix("api/Public/FinancingOrganizationNomenclature")]
    public class PublicFinancingOrganizationController : PublicGenericNomeclatureController<FinancingOrganizationCommit, FinancingOrganizationLot, FinancingOrganizationBasicPart, FinancingOrganizationBasic>
    {
        /// <summary>
        /// Same shape as GetOrganizationLotNumbers with only the model types, and so the table
        /// names, changed; the copies stay consistent only if edited together.
        /// </summary>
        [HttpGet]
        [Route("LotNumber")]
        public IHttpActionResult GetFinancingOrganizationLotNumbers(
            [FromUri]string textFilter = null,
            [FromUri]int? offset = 0,
            [FromUri]int? limit = 10)
        {

            // Same four-table join and Creating/Accepted restriction, over financing-organization
            // tables.
            var sql = $@"select * from {typeof(FinancingOrganizationCommit).Name} c
                            left join {typeof(FinancingOrganizationLot).Name} l on c.LotId = l.Id
                            left join {typeof(FinancingOrganizationBasicPart).Name} p on c.Id = p.Id
                            left join {typeof(FinancingOrganizationBasic).Name} e on p.EntityId = e.Id
                            where (c.State = {(int)LotState.Creating} or
                                  c.State = {(int)LotState.Accepted})";

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Added only for a non-blank filter, matching name or lot number as a substring.
                sql += " AND (e.Name LIKE '%' + @Filter + '%' OR l.Number LIKE '%' + @Filter + '%')";
            }


            var countSql = "SELECT COUNT(*) " + sql.Substring(8);

            // Example: offset 0, limit 10 yields the ten highest commit Ids that pass the filters.
            sql += $@" ORDER BY c.Id DESC
                            OFFSET {offset} ROWS
                            FETCH NEXT {limit} ROWS ONLY";

            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Split on Id columns as in the organization action; the block-bodied lambda
                // builds the same LotDto fields.
                var queryResponse = connection.Query<FinancingOrganizationCommit, FinancingOrganizationLot, FinancingOrganizationBasicPart, FinancingOrganizationBasic, LotDto>(
                    sql,
                    (commit, lot, part, entity) =>
                    {

                        return new LotDto
                        {
                            Id = Convert.ToString(lot.Number),
                            LotId = lot.Id,
                            LotNumber = Convert.ToString(lot.Number),
                            Name = entity.Name,
                            NameAlt = entity.NameAlt,
                        };
                    },
                    new { Filter = new DbString { Value = textFilter } }
                );

                return Ok(queryResponse);
            }
        }
    }

    /// <summary>
    /// Complex lots, served with the same query pattern as the other lot-number actions.
    /// </summary>
    [RoutePrefix("api/Public/ComplexNomenclature")]
    public class PublicComplexController : PublicGenericNomeclatureController<ComplexCommit, ComplexLot, ComplexBasicPart, ComplexBasic>
    {
        /// <summary>
        /// Serves api/Public/ComplexNomenclature/LotNumber with the same defaults of offset 0 and
        /// limit 10.
        /// </summary>
        [HttpGet]
        [Route("LotNumber")]
        public IHttpActionResult GetComplexLotNumbers(
            [FromUri]string textFilter = null,
            [FromUri]int? offset = 0,
            [FromUri]int? limit = 10)
        {

            // Joins complex commits, lots, parts and entities; only Creating or Accepted commits
            // are kept.
            var sql = $@"select * from {typeof(ComplexCommit).Name} c
                            left join {typeof(ComplexLot).Name} l on c.LotId = l.Id
                            left join {typeof(ComplexBasicPart).Name} p on c.Id = p.Id
                            left join {typeof(ComplexBasic).Name} e on p.EntityId = e.Id
                            where (c.State = {(int)LotState.Creating} or
                                  c.State = {(int)LotState.Accepted})";

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Blank filters skip this clause; otherwise name or lot number must contain the
                // filter text.
                sql += " AND (e.Name LIKE '%' + @Filter + '%' OR l.Number LIKE '%' + @Filter + '%')";
            }


            var countSql = "SELECT COUNT(*) " + sql.Substring(8);

            // Newest commit first, one page of limit rows starting after offset rows.
            sql += $@" ORDER BY c.Id DESC
                            OFFSET {offset} ROWS
                            FETCH NEXT {limit} ROWS ONLY";

            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Commit and part are mapped but unused; the DTO takes only the lot number, lot Id
                // and entity names.
                var queryResponse = connection.Query<ComplexCommit, ComplexLot, ComplexBasicPart, ComplexBasic, LotDto>(
                    sql,
                    (commit, lot, part, entity) =>
                    {

                        return new LotDto
                        {
                            Id = Convert.ToString(lot.Number),
                            LotId = lot.Id,
                            LotNumber = Convert.ToString(lot.Number),
                            Name = entity.Name,
                            NameAlt = entity.NameAlt,
                        };
                    },
                    new { Filter = new DbString { Value = textFilter } }
                );

                return Ok(queryResponse);
            }
        }
    }

    /// <summary>
    /// Financed-organization lots, again through the shared query pattern.
    /// </summary>
    [RoutePrefix("api/Public/FinancedOrganizationNomenclature")]
    public class PublicFinancedOrganizationController : PublicGenericNomeclatureController<FinancedOrganizationCommit, FinancedOrganizationLot, FinancedOrganizationBasicPart, FinancedOrganizationBasic>
    {
        /// <summary>
        /// Serves api/Public/FinancedOrganizationNomenclature/LotNumber.
        /// </summary>
        [HttpGet]
        [Route("LotNumber")]
        public IHttpActionResult GetFinancedOrganizationLotNumbers(
            [FromUri]string textFilter = null,
            [FromUri]int? offset = 0,
            [FromUri]int? limit = 10)
        {

            // Same join chain on the financed-organization tables, restricted to Creating or
            // Accepted commits.
            var sql = $@"select * from {typeof(FinancedOrganizationCommit).Name} c
                            left join {typeof(FinancedOrganizationLot).Name} l on c.LotId = l.Id
                            left join {typeof(FinancedOrganizationBasicPart).Name} p on c.Id = p.Id
                            left join {typeof(FinancedOrganizationBasic).Name} e on p.EntityId = e.Id
                            where (c.State = {(int)LotState.Creating} or
                                  c.State = {(int)LotState.Accepted})";

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Filter text is a bound parameter; it is referenced only when this clause is
                // appended.
                sql += " AND (e.Name LIKE '%' + @Filter + '%' OR l.Number LIKE '%' + @Filter + '%')";
            }


            var countSql = "SELECT COUNT(*) " + sql.Substring(8);

            // ORDER BY is mandatory here because OFFSET/FETCH depends on it.
            sql += $@" ORDER BY c.Id DESC
                            OFFSET {offset} ROWS
                            FETCH NEXT {limit} ROWS ONLY";

            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Each row yields one LotDto whose Id and LotNumber are both the lot number as a
                // string.
                var queryResponse = connection.Query<FinancedOrganizationCommit, FinancedOrganizationLot, FinancedOrganizationBasicPart, FinancedOrganizationBasic, LotDto>(
                    sql,
                    (commit, lot, part, entity) =>
                    {

                        return new LotDto
                        {
                            Id = Convert.ToString(lot.Number),
                            LotId = lot.Id,
                            LotNumber = Convert.ToString(lot.Number),
                            Name = entity.Name,
                            NameAlt = entity.NameAlt,
                        };
                    },
                    new { Filter = new DbString { Value = textFilter } }
                );

                return Ok(queryResponse);
            }
        }
    }
    /// <summary>
    /// Scientist lots come from a service instead of a query written here.
    /// </summary>
    [RoutePrefix("api/Public/ScientistNomenclature")]
    public class PublicScientistController : PublicGenericNomeclatureController<ScientistCommit, ScientistLot, ScientistBasicPart, ScientistBasic>
    {
        /// <summary>
        /// Set once in the constructor and used by the lot-number action.
        /// </summary>
        private readonly RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService;

        /// <summary>
        /// No parameterless constructor is declared, so Web API can build this controller only
        /// through a dependency resolver that supplies the service.
        /// </summary>
        public PublicScientistController(RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService)
        {
            this.rasScientistCommitNomenclatureService = rasScientistCommitNomenclatureService;
        }

        /// <summary>
        /// Same route and parameters as the other lot-number actions, but filtering, state rules
        /// and paging are left to the service.
        /// </summary>
        [HttpGet]
        [Route("LotNumber")]
        public async Task<IHttpActionResult> GetScientistLotNumbers(
            [FromUri]string textFilter = null,
            [FromUri]int? offset = 0,
            [FromUri]int? limit = 10)
        {
            // limit is unwrapped to int while offset stays nullable. Number fills both Id and
            // LotNumber, and NameAlt is not set, so it keeps its default.
            var result = (await this.rasScientistCommitNomenclatureService.GetScientistsFromRasAsync(
                textFilter: textFilter,
                limit: limit.Value,
                offset: offset))
                .Select(t => new LotDto
                {
                    Id = Convert.ToString(t.Number),
                    LotId = t.LotId,
                    LotNumber = Convert.ToString(t.Number),
                    Name = t.Name
                });

            // The Select is deferred; it runs when the response is serialized.
            return Ok(result);
        }
    }

    /// <summary>
    /// Declares no members; the prefix and type arguments configure the generic base for programs.
    /// </summary>
    [RoutePrefix("api/Public/ProgramNomenclature")]
    public class PublicProgramController : PublicGenericNomeclatureController<ProgramCommit, ProgramLot, ProgramBasicPart, ProgramBasic>
    {
    }

    /// <summary>
    /// Declares no members; the prefix and type arguments configure the generic base for
    /// competitions.
    /// </summary>
    [RoutePrefix("api/Public/CompetitionNomenclature")]
    public class PublicCompetitionController : PublicGenericNomeclatureController<CompetitionCommit, CompetitionLot, CompetitionBasicPart, CompetitionBasic>
    {
    }
}
