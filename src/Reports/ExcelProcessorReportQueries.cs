using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Services;
using Npgsql;

namespace LanriZa.Reports
{
    /// <summary>
    /// The data of the whole-register downloads, read from the dissertations register. Like the
    /// report services, only records in state 3 or 4 and scientists marked for the research
    /// register are taken.
    /// </summary>
    public partial class ExcelProcessorReport
    {
        /// <summary>
        /// Every scientist with a current academic rank: the unit and faculty of that rank and the
        /// professional fields of the scientist's ranks and degrees, numbered by unit, faculty and
        /// name.
        /// </summary>
        public async Task<IEnumerable<ScientistFakeDomainReportDto>> GetScientistFakeDomainReport()
        {
            using (var connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                var query = @"select ROW_NUMBER() OVER (ORDER BY q.CurrentDepartmentName, q.FacultyName, q.ScientistName) as RowNumber,
								q.ScientistName,
								q.CurrentDepartmentName,
								q.FacultyName,
								q.Domains
							from (select p.name as ScientistName,
										i.name as CurrentDepartmentName,
										f.name as FacultyName,
										string_agg(distinct case when ra.id is not null then concat_ws(' ', ra.code, ra.name) end, '; ') as Domains
									from rascommit rc
										join personpart pp
											on pp.id = rc.id
										join person p
											on p.id = pp.entityid
										join academicrankpart arp
											on arp.commitid = rc.id and (arp.state = 3 or arp.state = 4)
										join academicrank ar
											on ar.id = arp.entityid
										join institution i
											on i.id = ar.institutionId and (i.state = 3 or i.state = 4)
										left join institution f
											on f.id = ar.institutionByParentId
										left join academicdegreepart adp
											on adp.commitid = rc.id and (adp.state = 3 or adp.state = 4)
										left join academicdegree ad
											on ad.id = adp.entityid and ad.isRnd = true
										left join researcharea ra
											on ra.id = ar.researchAreaId or ra.id = ad.researchAreaId
									where (rc.state = 3 or rc.state = 4)
										and p.isRnd = true
										and ar.isRnd = true
										and ar.isCurrent = true
									group by rc.lotId, p.name, i.name, f.name) q
							order by RowNumber";

                return (await connection.QueryAsync<ScientistFakeDomainReportDto>(query)).ToList();
            }
        }

        /// <summary>
        /// All publications of the register's scientists, by scientist name and newest year first.
        /// </summary>
        public async Task<IEnumerable<PublicationReportDto>> GetScientistPublication()
        {
            using (var connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                var query = @"select p.name as Name,
								pt.Name as PublicationTypeName,
								pb.OriginalTitle as OriginalTitle,
								pb.Year as Year,
								pb.Edition as Edition,
								pb.PublicationIndex as PublicationIndex,
								pb.CoAuthors as CoAuthors
							from rasCommit rc
								join personPart pp
									on rc.id = pp.id and (pp.state = 3 or pp.state = 4)
								join person p
									on pp.entityid = p.id
								join publicationPart pbp
									on pbp.commitid = rc.id and (pbp.state = 3 or pbp.state = 4)
								join publication pb
									on pb.id = pbp.entityid
								left join publicationtype pt
									on pb.typeid = pt.id
							where (rc.state = 3 or rc.state = 4)
								and p.isRnd = true
							order by p.name asc, pb.year desc";

                return (await connection.QueryAsync<PublicationReportDto>(query)).ToList();
            }
        }

        /// <summary>
        /// Publication counts by organisation and professional field for the whole register, with
        /// the closing total row of the report service.
        /// </summary>
        public Task<IEnumerable<ScientistPublicationResearchAreaReportDto>> GetScientistPublicationResearchArea()
        {
            return Task.Run(() => (IEnumerable<ScientistPublicationResearchAreaReportDto>)new ScientistPublicationResearchAreaReportService()
                .GetScientistPublicationResearchAreaReport(new ScientistPublicationResearchAreaReportFilterDto()));
        }
    }
}
