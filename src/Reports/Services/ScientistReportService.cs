/*
 * Builds the scientist summary report in two stages. A Dapper query over PostgreSQL returns one
 * row per organization, faculty, scientist and rank alias, with publication and degree counts,
 * narrowed by the text from filter.GetExpression. Entity Framework then loads active committed or
 * archived organizations as rows with zeroed counts. Each row sums the raw rows that belong to it.
 * The list is then ordered by the property named in the filter's order value.
 */
using AbInfrastructure.Register;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using Npgsql;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.Reports.Services
{
    public class ScientistReportService
    {
        /// <summary>
        /// Uses its own Npgsql connection for the raw query and the EF context only for the
        /// organization list. Organizations with no matching raw rows are still returned, with
        /// every count zero.
        /// </summary>
        public ICollection<ScientistReportDto> GetScientistReport(RisDbContext context, ScientistReportFilterDto filter)
        {
            using (IDbConnection con = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                // This text is placed at {0} in the where clause, so it must start with "and" and
                // use only aliases defined in this query.
                var exp = filter.GetExpression();
                // The where clause tests columns from left-joined tables, so only rows with a
                // current RnD rank and an RnD person remain. Because the joins multiply rows, the
                // degree sums can exceed one per scientist. The loop below only tests them for
                // being above zero.
                var sqlRes = string.Format(@"select  ar.InstitutionId as OrganizationLotId,
											ar.InstitutionByParentId as FacultyLotId,
											i.name as OrganizationName,
											rc.lotId as ScientistLotId,
											art.Alias as AcademicRankTypeAlias,
											count(distinct pbp.Id) as PublicationCount,
											sum(case when ad.AcademicDegreeTypeId = 2 then 1 else 0 end) as DoctorOfScienceTitleCount,
											sum(case when ad.AcademicDegreeTypeId = 1 then 1 else 0 end) as DoctorTitleCount	
										from institution i
										left join academicrank ar
											on ar.InstitutionId = i.id and ar.isRnd = true 
										left join academicranktype art
											on art.id = ar.academicranktypeid
										left join academicrankpart arp
											on arp.entityid = ar.id and (arp.state = @p3 or arp.state = @p4)
										left join rascommit rc
											on arp.commitid = rc.id and (rc.state = @p3 or rc.state = @p4)
										left join academicdegreepart adp
											on adp.commitid = rc.id and (adp.state = @p3 or adp.state = @p4)
										left join academicdegree ad
											on adp.entityid = ad.id and ad.isRnd = true 
										left join personpart pp 
											on pp.id = rc.id
										left join person p
											on p.id = pp.entityid
										left join publicationpart pbp
											on pbp.commitid = rc.id and (pbp.state = @p3 or pbp.state = @p4)
										left join publication pb
											on pb.id = pbp.entityid
										where (i.state = @p3 or i.state = @p4) and p.isRnd = true  and ar.isCurrent = true
											{0}
										group by ar.InstitutionId, ar.InstitutionByParentId, i.name, rc.lotId, art.Alias
										order by OrganizationName, ScientistLotId asc", exp);

                // p3 and p4 are the two accepted commit states, bound as parameters and used in
                // every state test in the query.
                var sqlQueryRes = Dapper.SqlMapper.Query<ScientistReportInitialQueryReportDto>(
                            con, sqlRes,
                            new
                            {
                                p3 = CommitState.Commit,
                                p4 = CommitState.Archive
                            }, commandTimeout: null)
                            .ToList();

                // A row is produced for each commit that passes. The filter's lot id list narrows
                // the set only when it is non-empty.
                var result = context.OrganizationCommits
                                .Include(a => a.OrganizationBasicPart.Entity)
                                .Where(s => new[] { CommitState.Commit, CommitState.Archive }.Contains(s.State)
                                    && s.OrganizationBasicPart.Entity.IsActive == true)
                                .Where(s => filter.OrganizationLotIds.Any() ? filter.OrganizationLotIds.Contains(s.LotId) : true)
                                .Select(t => new ScientistReportDto()
                                {
                                    OrganizationLotId = t.LotId,
                                    ParentLotId = t.OrganizationBasicPart.Entity.OrganizationLotId,
                                    OrganizationName = t.OrganizationBasicPart.Entity.Name,
                                    ScientistCount = 0,
                                    ScientistWithContract = 0,
                                    ScientistWithoutContract = 0,
                                    ScientistWithoutTitleCount = 0,
                                    ScientistAssistantCount = 0,
                                    ScientistChiefAssistantCount = 0,
                                    ScientistDocentCount = 0,
                                    ScientistProfessorCount = 0,
                                    PublicationCount = 0,
                                    DoctorCount = 0,
                                    DoctorOfScienceCount = 0
                                })
                                .ToList();

                foreach (var organization in result)
                {
                    // Skips organizations with no raw rows at all, leaving their counts at zero.
                    if (sqlQueryRes.Any(t => t.OrganizationLotId == organization.OrganizationLotId
                            || t.FacultyLotId == organization.OrganizationLotId))
                    {
                        List<int> scientistList = new List<int>();
                        // An organization with no parent lot takes raw rows with its own id and no
                        // faculty. A child takes rows whose faculty id equals its lot, so a
                        // parent's totals exclude its faculties' scientists.
                        bool isParent = !organization.ParentLotId.HasValue;

                        var currentList = sqlQueryRes
                                .Where(t => isParent
                                        ? (t.OrganizationLotId == organization.OrganizationLotId && !t.FacultyLotId.HasValue)
                                        : (t.FacultyLotId == organization.OrganizationLotId))
                                .ToList();

                        // A scientist with several rank rows adds publications and a degree once,
                        // tracked by scientistList, but every rank row goes through the switch.
                        // Two rows, docent and professor, give ScientistDocentCount 1,
                        // ScientistProfessorCount 1 and ScientistCount 2.
                        foreach (var item in currentList)
                        {
                            if (!scientistList.Contains(item.ScientistLotId))
                            {
                                organization.PublicationCount += item.PublicationCount;

                                // Doctor of science is checked first, so a scientist with both
                                // degree types counts only as a doctor of science.
                                if (item.DoctorOfScienceTitleCount > 0)
                                {
                                    organization.DoctorOfScienceCount += 1;
                                }
                                else if (item.DoctorTitleCount > 0)
                                {
                                    organization.DoctorCount += 1;
                                }
                            }

                            // Aliases not listed here, null included, count as without title.
                            // Every alias except employmentcontract also counts as without
                            // contract.
                            switch (item.AcademicRankTypeAlias)
                            {
                                case "employmentcontract":
                                    organization.ScientistWithContract += 1;
                                    break;

                                case "professor":
                                    organization.ScientistProfessorCount += 1;
                                    organization.ScientistWithoutContract += 1;
                                    break;

                                case "docent":
                                    organization.ScientistDocentCount += 1;
                                    organization.ScientistWithoutContract += 1;
                                    break;

                                case "chiefassistantprofessor":
                                    organization.ScientistChiefAssistantCount += 1;
                                    organization.ScientistWithoutContract += 1;
                                    break;

                                case "assistant":
                                    organization.ScientistAssistantCount += 1;
                                    organization.ScientistWithoutContract += 1;
                                    break;

                                default:
                                    organization.ScientistWithoutTitleCount += 1;
                                    organization.ScientistWithoutContract += 1;
                                    break;
                            }

                            // Recomputed after each row. It equals the number of rows taken,
                            // because each case adds one to exactly one of these six counters.
                            organization.ScientistCount = organization.ScientistWithContract +
                                                            organization.ScientistProfessorCount +
                                                            organization.ScientistDocentCount +
                                                            organization.ScientistChiefAssistantCount +
                                                            organization.ScientistAssistantCount +
                                                            organization.ScientistWithoutTitleCount;

                            scientistList.Add(item.ScientistLotId);
                        }
                    }
                }

                // Null keeps query order. OrganizationName sorts ascending and any other value
                // sorts descending, reading by reflection the property whose name matches the enum
                // value's text, so each member must name a ScientistReportDto property.
                return filter.ScientistReportOrderEnum switch
                {
                    null => result,
                    var s when s == ScientistReportOrderEnum.OrganizationName => result.OrderBy(t => t.GetType().GetProperty(filter.ScientistReportOrderEnum?.ToString()).GetValue(t, null)).ToList(),
                    _ => result.OrderByDescending(t => t.GetType().GetProperty(filter.ScientistReportOrderEnum?.ToString()).GetValue(t, null)).ToList()
                };
            }
        }
    }
}
