/*
 * Builds the rows of two scientist preview exports. ScientistPreviewFacultyReport flattens the
 * faculty preview service's organisations, faculties and scientists into one list of export rows.
 * ScientistPreviewFacultyResearchAreaReport first queries the RAS register for the filter's
 * scientists and, for those scientists, publication counts by type alias. It then queries the main
 * database for patents and the year's funding applications by professional direction code. Finally
 * it joins the four result sets in memory, by direction code and scientist lot id, into one row
 * per direction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using LanriZa.ResultModule.Enums;
using Npgsql;

namespace LanriZa.Reports.Services.Implementations
{
    /// <summary>
    /// The scientist previews that the report downloads export: by organisation and faculty, and by
    /// professional direction with what its scientists published and their organisations applied for.
    /// </summary>
    public class ScientistPreviewReportService
    {
        /// <summary>
        /// The year whose applications the research-area export counts; its headings name it.
        /// </summary>
        private const int ApplicationYear = 2020;

        private readonly RisDbContext context;
        private readonly ScientistPreviewFacultyReportService scientistPreviewFacultyReportService;

        public ScientistPreviewReportService(RisDbContext context, ScientistPreviewFacultyReportService scientistPreviewFacultyReportService)
        {
            this.context = context;
            this.scientistPreviewFacultyReportService = scientistPreviewFacultyReportService;
        }

        /// <summary>
        /// Each organisation's row, then its scientists, then each faculty's row and its scientists.
        /// </summary>
        public Task<ICollection<ScientistPreviewFacultyExportDto>> ScientistPreviewFacultyReport(ScientistPreviewFacultyFilterDto filter)
        {
            // Declared as ICollection so that Task.FromResult yields the Task<ICollection<...>>
            // the method returns; a List-typed variable would give a Task<List<...>>, which does
            // not convert to it.
            ICollection<ScientistPreviewFacultyExportDto> rows = new List<ScientistPreviewFacultyExportDto>();
            // A null filter is replaced by a default one, so the report then covers whatever an
            // empty filter selects.
            foreach (var organization in scientistPreviewFacultyReportService.GetScientistPreviewFacultyReport(context, filter ?? new ScientistPreviewFacultyFilterDto()))
            {
                // A heading row carries only OrganizationName and a scientist row only the names,
                // so a row's kind shows by which fields are set.
                rows.Add(new ScientistPreviewFacultyExportDto { OrganizationName = organization.OrganizationName });
                foreach (var scientist in organization.Scientists)
                {
                    rows.Add(new ScientistPreviewFacultyExportDto { ScientistName = scientist.ScientistName, ScientistNameAlt = scientist.ScientistNameAlt });
                }

                foreach (var faculty in organization.Faculties)
                {
                    // Faculty headings reuse OrganizationName, so in the sheet they look like
                    // organisation headings and differ only by their position after the
                    // organisation's own scientists.
                    rows.Add(new ScientistPreviewFacultyExportDto { OrganizationName = faculty.FacultyName });
                    foreach (var scientist in faculty.Scientists)
                    {
                        rows.Add(new ScientistPreviewFacultyExportDto { ScientistName = scientist.ScientistName, ScientistNameAlt = scientist.ScientistNameAlt });
                    }
                }
            }

            // All work above runs synchronously, and the returned task is already complete.
            return Task.FromResult(rows);
        }

        /// <summary>
        /// One row of the scientist query. Because of select distinct, a scientist appears once per
        /// distinct set of these values, so a scientist with ranks in two directions gives two
        /// rows, one in each direction.
        /// </summary>
        private class DirectionScientist
        {
            public int ScientistLotId { get; set; }
            public int? HIndexScopus { get; set; }
            public int? HIndexWos { get; set; }
            public bool Cybele { get; set; }
            public string Code { get; set; }
            public string ResearchArea { get; set; }
            public string ScientificArea { get; set; }
            /// <summary>
            /// Kept as the raw number and cast to the enum when the row is built; a C# enum cast
            /// accepts values outside 1 to 6 without error.
            /// </summary>
            public int? ScientificSubArea { get; set; }
            public string Rnf { get; set; }
        }

        /// <summary>
        /// Shared shape of the three count queries. Each query fills only the columns it selects
        /// (publications: lot, alias and number; patents: code and number; applications: code,
        /// fund, state and number), and the rest keep their defaults.
        /// </summary>
        private class Count
        {
            public int ScientistLotId { get; set; }
            public string Code { get; set; }
            public string Alias { get; set; }
            public int Fund { get; set; }
            public int State { get; set; }
            public int Number { get; set; }
        }

        /// <summary>
        /// One row per professional direction of the ranks (or, for PartType AcademicDegree, the
        /// degrees) that the filter selects in the RAS register: its area, field and RNF entry, its
        /// scientists, their current publications by kind (publication type alias), how many have a
        /// Scopus or WoS h-index and whether one gave a Cybele evaluation; the register's patents in
        /// the direction and the applications in it for the year, by fund and outcome, both of the
        /// filter's organisations (all without one).
        /// </summary>
        public async Task<ReportListDto<ScientistPreviewFacultyResearchAreaReportDto>> ScientistPreviewFacultyResearchAreaReport(ScientistPreviewFacultyResearchAreaFilterDto filter)
        {
            filter = filter ?? new ScientistPreviewFacultyResearchAreaFilterDto();
            var degree = filter.PartType == PartSearchReportTypeEnum.AcademicDegree;
            // The table name and its alias are spliced into the SQL. part.Split(' ')[0] yields the
            // bare table name, so "academicdegree ad" leads to a join on academicdegreepart adp,
            // with adp.entityid = ad.id.
            var part = degree ? "academicdegree ad" : "academicrank ar";
            var alias = degree ? "ad" : "ar";
            List<DirectionScientist> scientists;
            ILookup<int, Count> publications;
            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                // The filter's GetExpression text is appended straight after the state condition,
                // so it must be empty or begin with a connector such as and.
                scientists = (await connection.QueryAsync<DirectionScientist>($@"select distinct rc.lotid as ScientistLotId,
                            p.hindexscopus as HIndexScopus,
                            p.hindexwos as HIndexWos,
                            p.hascharacterevaluationincybele as Cybele,
                            ra.code as Code,
                            concat_ws(' ', ra.code, ra.name) as ResearchArea,
                            nullif(concat_ws(' ', pa.code, pa.name), '') as ScientificArea,
                            ra.scientificsubarea as ScientificSubArea,
                            ra.rnf as Rnf
                        from institution i
                        join {part} on {alias}.institutionid = i.id
                        join {part.Split(' ')[0]}part {alias}p on {alias}p.entityid = {alias}.id and ({alias}p.state = 3 or {alias}p.state = 4)
                        join rascommit rc on rc.id = {alias}p.commitid and (rc.state = 3 or rc.state = 4)
                        join personpart pp on pp.id = rc.id and (pp.state = 3 or pp.state = 4)
                        join person p on p.id = pp.entityid
                        join researcharea ra on ra.id = {alias}.researchareaid
                        left join researcharea pa on pa.id = ra.parentid
                        where (i.state = 3 or i.state = 4) {filter.GetExpression()}")).ToList();

                // Only the lot ids found above are counted. With no scientists the array is empty,
                // any(@lots) matches nothing and the lookup is empty.
                publications = (await connection.QueryAsync<Count>(@"select rc.lotid as ScientistLotId, pt.alias as Alias, count(distinct pb.id) as Number
                        from rascommit rc
                        join publicationpart pbp on pbp.commitid = rc.id and (pbp.state = 3 or pbp.state = 4)
                        join publication pb on pb.id = pbp.entityid
                        join publicationtype pt on pt.id = pb.typeid
                        where (rc.state = 3 or rc.state = 4) and pt.alias is not null and rc.lotid = any(@lots)
                        group by rc.lotid, pt.alias", new { lots = scientists.Select(s => s.ScientistLotId).Distinct().ToArray() }))
                    .ToLookup(c => c.ScientistLotId);
            }

            List<Count> patents, applications;
            // One parameter object serves both main-database queries. all is true when no
            // organisation is chosen, which makes "@all or ..." hold for every row.
            var organizations = new { all = !filter.OrganizationLotIds.Any(), organizations = filter.OrganizationLotIds.ToArray(), patent = (int)ResultType.Patent, year = ApplicationYear };
            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Counting distinct result lot ids means a patent with several commits counts once
                // per direction code, while a patent linked to two directions counts in both.
                patents = (await connection.QueryAsync<Count>(@"select ra.code as Code, count(distinct c.lotid) as Number
                        from resultcommit c
                        join resultbasicpart bp on bp.id = c.id
                        join resultbasic b on b.id = bp.entityid
                        join resultresearcharea rra on rra.resultbasicid = b.id
                        join researcharea ra on ra.id = rra.researchareaid
                        where (c.state = 3 or c.state = 4) and b.resulttype = @patent and (@all or b.organizationlotid = any(@organizations))
                        group by ra.code", organizations)).ToList();
                // Grouped by fund and state so Applied can pick each cell. Only states 1, 2 and 3
                // reach a column, as in progress, rejected and finished, and any other state is
                // counted nowhere.
                applications = (await connection.QueryAsync<Count>(@"select ra.code as Code, a.fund as Fund, a.state as State, count(*) as Number
                        from fundingapplication a
                        join researcharea ra on ra.id = a.researchareaid
                        where a.year = @year and (@all or a.organizationlotid = any(@organizations))
                        group by ra.code, a.fund, a.state", organizations)).ToList();
            }

            // The key is the direction code as text, and OrderBy compares it as a string, so
            // "10.1" sorts before "2.1".
            var rows = scientists.GroupBy(s => s.Code).OrderBy(g => g.Key).Select(direction =>
            {
                // A direction's area, subarea and RNF entry are taken from its first row.
                var first = direction.First();
                // A scientist may appear in several rows of one direction, so lots are made
                // distinct. This keeps Participants and the publication sums from counting that
                // scientist twice within the direction.
                var lots = direction.Select(s => s.ScientistLotId).Distinct().ToList();
                // Indexing the lookup with a lot that has no typed publications gives an empty
                // sequence, so such a scientist adds 0 rather than failing.
                int Published(string kind) => lots.Sum(lot => publications[lot].Where(c => c.Alias == kind).Sum(c => c.Number));
                int Applied(AppType fund, int state) => applications.Where(a => a.Code == direction.Key && a.Fund == (int)fund && a.State == state).Sum(a => a.Number);
                // Worked through: "4.6" splits to "4", parses to 4 and gives KwaGroupKey 4. "10.1"
                // gives 10, which is out of range, so the result is null. A null code becomes ""
                // and fails to parse, which also gives null.
                var group = int.TryParse((direction.Key ?? "").Split('.')[0], out var area) && area >= 1 && area <= 9 ? (KwaGroupKey?)area : null;
                return new ScientistPreviewFacultyResearchAreaReportDto
                {
                    ScientificArea = first.ScientificArea,
                    KwaGroupKey = group,
                    ScientificSubArea = (ScientificSubArea?)first.ScientificSubArea,
                    Rnf = first.Rnf,
                    ResearchArea = first.ResearchArea,
                    Participants = lots.Count,
                    CnNoCitationsJournal = Published("noCitationsJournal"),
                    CnFullReportedPeerJournal = Published("fullReportedPeerJournal"),
                    CnMonographicInterBookOllowTeach = Published("monographicInterBookOllowTeach"),
                    CnMonographicInterBookPublished = Published("monographicInterBookPublished"),
                    CnCatalog = Published("catalog"),
                    CnManuscript = Published("manuscript"),
                    CnArt = Published("art"),
                    CnPatent = patents.Where(p => p.Code == direction.Key).Sum(p => p.Number),
                    CnHIndexScopusCount = direction.Where(s => s.HIndexScopus > 0).Select(s => s.ScientistLotId).Distinct().Count(),
                    CnHIndexWosCount = direction.Where(s => s.HIndexWos > 0).Select(s => s.ScientistLotId).Distinct().Count(),
                    HasCharacterEvaluationInCybele = direction.Any(s => s.Cybele),
                    InProgressCommonAppByYear = Applied(AppType.Common, 1),
                    RejectedCommonAppByYear = Applied(AppType.Common, 2),
                    FinishedCommonAppByYear = Applied(AppType.Common, 3),
                    InProgressSnfAppByYear = Applied(AppType.Snf, 1),
                    RejectedSnfAppByYear = Applied(AppType.Snf, 2),
                    FinishedSnfAppByYear = Applied(AppType.Snf, 3),
                    InProgressRgAppByYear = Applied(AppType.Rg, 1),
                    RejectedRgAppByYear = Applied(AppType.Rg, 2),
                    FinishedRgAppByYear = Applied(AppType.Rg, 3),
                    InProgressInfrastructureAppByYear = Applied(AppType.Infrastructure, 1),
                    RejectedInfrastructureAppByYear = Applied(AppType.Infrastructure, 2),
                    FinishedInfrastructureAppByYear = Applied(AppType.Infrastructure, 3)
                };
            }).ToList();

            // Rows cover only directions that have at least one scientist, so patents or
            // applications in a direction without scientists don't appear.
            return new ReportListDto<ScientistPreviewFacultyResearchAreaReportDto> { List = rows };
        }
    }
}
