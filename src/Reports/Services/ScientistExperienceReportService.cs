/*
 * Builds a per-organization count of current academic-rank holders. Dapper runs grouped SQL
 * against the dissertations register database, and Entity Framework loads the active
 * organizations. Each organization takes the counts for its own lot: top-level rows by
 * institution, faculty rows by faculty. Unless a current lot is set, faculty rows are then folded
 * into their parent organizations.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.Register;
using Dapper;
using LanriZa.Reports.Dtos;
using LanriZa.Infrastructure.Configuration;
using Npgsql;
using LanriZa.OrganizationModule;

namespace LanriZa.Reports.Services
{
    public class ScientistExperienceReportService
    {
        /// <summary>
        /// Returns organizations ordered by name. Each carries a scientist count and a separate
        /// employment-contract count.
        /// </summary>
        public ICollection<ScientistExperienceReportDto> GetScientistExperienceReport(RisDbContext context, ScientistExperienceReportFilterDto filter)
        {
            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
				// The fragment is inserted verbatim after the fixed WHERE conditions, so it must
				// be empty or continue the AND chain.
				var filterExp = filter.GetExpression();

				// Because the WHERE tests ar.isRnd and p.isRnd, institutions without a current
				// rank or person drop out despite the left joins. Each result row is a
				// distinct-person count per institution, parent institution and rank alias.
				var sql = $@"select ar.institutionId as OrganizationLotId,
											ar.institutionByParentId as FacultyLotId,
											i.name as OrganizationName,
											art.Alias as AcademicRankTypeAlias, 
											count(distinct p.Id) as ScientistCount
										from institution i
											 left join academicrank ar
												on ar.institutionid = i.id and ar.iscurrent = true
											 left join academicrankpart arp
												on arp.entityid = ar.id and (arp.state = @ActiveCommitState or arp.state = @ConditionallyActiveCommitState)
											 left join academicranktype art
												on art.id = ar.academicranktypeid
											left join rascommit rc
												on rc.id = arp.commitid and (rc.state = @ActiveCommitState or rc.state = @ConditionallyActiveCommitState)
											left join personpart pp
												on pp.id = rc.id
											left join person p
												on pp.entityid = p.id
										where 	ar.isRnd = true
											and p.isRnd = true
											and (i.state = @ActiveCommitState or i.state = @ConditionallyActiveCommitState)
											{filterExp}
										group by ar.institutionId, ar.institutionbyparentid, i.name, art.alias
										order by i.name asc";

				// Dapper maps the column aliases onto DTO properties of the same name.
				var scientists = connection.Query<ScientistExperienceReportDto>(
					sql, 
					new { ActiveCommitState = CommitState.Active, ConditionallyActiveCommitState = CommitState.ConditionallyActive, ActivePartState = PartState.Active, ConditionallyActivePartState = PartState.ConditionallyActive }
					).ToList();

				// An empty OrganizationLotIds list applies no lot restriction, and a set
				// CurrentLotId narrows the result to that single lot.
				var organizations = context.OrganizationCommits
					.Include(a=> a.OrganizationBasicPart.Entity)
					.Where(s => (s.State == CommitState.Active      ||
								s.State == CommitState.ConditionallyActive)
							 && s.OrganizationBasicPart.Entity.IsActive == true
							 && (filter.OrganizationLotIds.Any() ? filter.OrganizationLotIds.Contains(s.LotId) : true)
							 && (filter.CurrentLotId.HasValue ? filter.CurrentLotId == s.LotId : true))
					.Select(t => new ScientistExperienceReportDto
					{
						ParentLotId = t.OrganizationBasicPart.Entity.OrganizationLotId,
						OrganizationName = t.OrganizationBasicPart.Entity.Name,
						ScientistCount = 0,
						ScEmpoymentContractCount = 0,
						OrganizationLotId = t.LotId,
						CommitId = t.Id
					}).OrderBy(s => s.OrganizationName)
					.ToList();

				foreach (var organization in organizations)
				{
					if(scientists.Any(e => e.OrganizationLotId == organization.OrganizationLotId ||
											e.OrganizationLotId == organization.ParentLotId))
					{
						// Top-level organizations have no parent lot. They take rows for their own
						// institution that have no faculty, while a faculty takes rows whose
						// FacultyLotId is its lot. For example, a row with institution 5, faculty
						// 7 and 12 persons counts only toward lot 7.
						bool isParent = organization.ParentLotId == null;

						foreach (var scientist in scientists
							.Where(e => isParent ? (e.OrganizationLotId == organization.OrganizationLotId && e.FacultyLotId == null) : e.FacultyLotId == organization.OrganizationLotId)
							.ToList())
						{
							// Employment-contract rows are assigned rather than summed, so the
							// last matching row wins.
							if (scientist.AcademicRankTypeAlias == "employmentcontract")
							{
								organization.ScEmpoymentContractCount = scientist.ScientistCount;
							}
							else
							{
								organization.ScientistCount += scientist.ScientistCount;
							}
						}
					}
				}

				//Если не во вложенном лотэ, то свёртка академических званий факультетов для организации

				if (filter.CurrentLot == null)
				{
					// Enumerable.Reverse buffers the list first, so removing entries inside the
					// loop does not disturb the iteration.
					foreach (var organization in organizations.AsEnumerable().Reverse())
					{
						if(organization.ParentLotId != null)
						{
							// SingleOrDefault throws if two organizations share a lot id.
							var parentOrganization = organizations.SingleOrDefault(s => s.OrganizationLotId == organization.ParentLotId);

							if (parentOrganization != null)
							{
								parentOrganization.OrganizationFaculties.Add(new OrganizationFacultyReportDto
								{
									FacultyId = organization.OrganizationLotId.Value,
									FacultyName = organization.OrganizationName,
									AcademicTitleAlias = organization.AcademicRankTypeAlias,
									ScientistCount = organization.ScientistCount,
									ScEmpoymentContractCount = organization.ScEmpoymentContractCount
								});
								parentOrganization.HasFaculty = true;

								// Faculties whose parent was filtered out stay in the list as
								// top-level rows.
								organizations.Remove(organization);
							}
						}
					}
				}

                return organizations;
            }
        }
    }
}
