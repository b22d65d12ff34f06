/*
 * Totals publications per top-level institution and research area from the register database. It
 * counts scientists reached through both academic ranks and academic degrees. A single SQL query
 * does the counting and aggregation, and a final summary row holding the grand total is added in
 * memory.
 */
using LanriZa.Infrastructure.Configuration;
using Dapper;
using LanriZa.Reports.Dtos;
using Npgsql;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LanriZa.Reports.Services
{
    public class ScientistPublicationResearchAreaReportService
    {
        /// <summary>
        /// Opens its own Npgsql connection per call, and the filter supplies separate extra
        /// conditions for the rank branch and the degree branch.
        /// </summary>
        public ICollection<ScientistPublicationResearchAreaReportDto> GetScientistPublicationResearchAreaReport(ScientistPublicationResearchAreaReportFilterDto filter)
        {
            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                // Each branch yields one row per scientist commit, institution and research area,
                // with the distinct count of state 3 or 4 publication parts. Only institutions
                // without a parent and with register type 1 are used. UNION removes rows that are
                // identical in both branches, so a scientist whose rank and degree give the same
                // institution, area and count is summed only once. The outer query then sums per
                // institution and area, and numbers the rows by research area descending, then
                // institution name.
                var query = @"select ROW_NUMBER() OVER (ORDER BY ResearchAreaId desc, InstitutionName asc) AS RowNumber,
						InstitutionName,
						ResearchAreaId,
						ResearchAreaName,
						sum(PublicationCount) as PublicationCount
						from (select distinct
							rc.id as ScientistCommitId,
							ar.InstitutionId as InstitutionId,
							i.name as InstitutionName,
							ar.ResearchAreaId as ResearchAreaId,
							concat(ra.Code, ' ', ra.Name) as ResearchAreaName,
							count(distinct pp.id) as PublicationCount
								from rascommit rc
								left join academicrankpart arp
									on rc.id = arp.commitid
								left join academicrank ar
									on arp.entityid = ar.id
								left join institution i
									on i.id = ar.institutionId
								left join publicationpart pp
									on pp.commitid = rc.id
								left join publication p
									on p.id = pp.entityid
								left join researchArea ra
									on ra.id = ar.researchAreaId
								where (rc.state = 3 or rc.state = 4)
								and (arp.state = 3 or arp.state = 4)
								and (pp.state = 3 or pp.state = 4)
								and ar.InstitutionId is not null
								and ar.ResearchAreaId is not null
								and ar.academicRankTypeId is not null
								and ar.InstitutionRegisterType = 1
								and i.parentId is null
								" + filter.GetRankExpression() + @"
								group by ScientistCommitId, InstitutionId, InstitutionName, ResearchAreaId,ResearchAreaName
						union
							select distinct 
								rc.id as ScientistCommitId,
								ad.InstitutionId as InstitutionId,
								i.name as InstitutionName,
								ad.ResearchAreaId as ResearchAreaId,
								concat(ra.Code, ' ', ra.Name) as ResearchAreaName,
								count(distinct pp.id) as PublicationCount
									from rascommit rc
									left join academicdegreepart adp
										on rc.id = adp.commitid
									left join academicdegree ad
										on adp.entityid = ad.id
									left join institution i
										on i.id = ad.institutionId
									left join publicationpart pp
										on pp.commitid = rc.id
									left join publication p
										on p.id = pp.entityid
									left join researchArea ra
										on ra.id = ad.researchAreaId
									where (rc.state = 3 or rc.state = 4) 
									and (adp.state = 3 or adp.state = 4)
									and (pp.state = 3 or pp.state = 4) 
									and ad.InstitutionId is not null 
									and ad.ResearchAreaId is not null 
									and ad.academicDegreeTypeId is not null 
									and ad.InstitutionRegisterType = 1
									and i.parentId is null
									" + filter.GetDegreeExpression() + @"
									group by ScientistCommitId, InstitutionId, InstitutionName, ResearchAreaId, ResearchAreaName
									order by InstitutionId, ScientistCommitId) as query	
							group by InstitutionName, ResearchAreaId, ResearchAreaName";

                var institutions = connection.Query<ScientistPublicationResearchAreaReportDto>(query, buffered: true).ToList();

                // The summary row carries only a fixed label and the sum of all rows above it. If
                // no rows match, the list holds just this row, with a total of zero.
                institutions.Add(new ScientistPublicationResearchAreaReportDto { InstitutionName = "Общ брой публикации", PublicationCount = institutions.Sum(s => s.PublicationCount) });

                return institutions;
            }
        }
    }
}
