/*
 * Builds a publication report for an organization with a raw SQL query run through Dapper on a
 * PostgreSQL connection. The query joins commits to persons, current academic ranks, institutions
 * and publications, and keeps rows whose states are either of two commit states. It then appends
 * filter text taken from the filter DTO and maps each row to PublicationReportDto by column alias,
 * ordered by person name and then newest year first.
 */
using AbInfrastructure.Register;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using LanriZa.Register;
using Npgsql;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LanriZa.Reports.Services
{
    public partial class PublicationReportService
    {
        public ICollection<PublicationReportDto> GetPublicationByOrganizationReport(RisDbContext context, PublicationReportFilterDto filter)
        {
            using (IDbConnection cn = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
				// When the organization entity has no OrganizationLotId, institutions are matched
				// on the rank's own institution and only ranks without a parent institution
				// qualify; otherwise they are matched on the parent institution.
				string institutionComparison = filter.OrganizationCommit.OrganizationBasicPart.Entity.OrganizationLotId is null
					? $"ar.{nameof(AcademicRank.InstitutionId)} and ar.{nameof(AcademicRank.InstitutionByParentId)} is null"
					: $"ar.{nameof(AcademicRank.InstitutionByParentId)}";

				// This text is pasted right after the fixed where conditions, so it must be empty
				// or begin with a connective such as "and".
				string sqlFilter = filter.GetExpression();

				string sql = $@" select p.name as Name,
													pt.Name as PublicationTypeName,
													pb.OriginalTitle as OriginalTitle,
													pb.Year as Year,
													pb.Edition as Edition,
													pb.PublicationIndex as PublicationIndex,
													pb.CoAuthors as CoAuthors
											from rasCommit rc
												join personPart pp
													on rc.id = pp.id and (pp.state = @p3 or pp.state = @p4)
												join person p
													on pp.entityid = p.id
												join academicrankpart arp
													on arp.commitid = rc.id and (arp.state = @p3 or arp.state = @p4)
												join academicrank ar
													on ar.id = arp.entityid
												join institution i
													on i.id = {institutionComparison} and (i.state = @p3 or i.state = @p4)
												join publicationPart pbp
													on pbp.commitid = rc.id and (pbp.state = @p3 or pbp.state = @p4)
												join publication pb
													on pb.id = pbp.entityid
												left join publicationtype pt
													on pb.typeid = pt.id
												where (rc.state = @p3 or rc.state = @p4)
													and ar.isRnd = true
													and p.isRnd = true
													and ar.isCurrent = true
													{sqlFilter}
												order by p.name asc, pb.year desc";

                // p3 and p4 supply the two allowed states for every state check; the fixed SQL
                // never uses @id, so only the appended filter text can refer to it.
                return cn.Query<PublicationReportDto>(sql, new { p3 = CommitState.Deletion, p4 = CommitState.ActualWithModification, id = filter.OrganizationLotId.Value }).ToList();
            }
        }        
    }
}
