/*
 * Builds a preview report of organizations, their faculties and the scientists attached to them.
 * Raw scientist rows come from a Dapper query on the PostgreSQL register database, and the
 * organization list comes from the Entity Framework context. The two are joined in memory by lot
 * id. Faculties are folded under their parent organization in the list, empty entries are pruned,
 * and each scientist's UIN is masked by HideUin before it is returned.
 */
using Dapper;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.Configuration;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.Reports.Dtos;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace LanriZa.Reports.Services
{
    public class ScientistPreviewFacultyReportService
    {
        /// <summary>
        /// Opens its own Npgsql connection for both raw SQL queries, but reads organizations
        /// through the caller's context. The result is the pruned, possibly nested organization
        /// list.
        /// </summary>
        public ICollection<ScientistPreviewFacultyReportDto> GetScientistPreviewFacultyReport(RisDbContext context, ScientistPreviewFacultyFilterDto filter)
        {
            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                var whereExpr = filter.GetExpression();

                // Stays empty when no organization type is filtered. Otherwise it holds the ids of
                // state 3 or 4 institutions of that type, so a faculty can match the type filter
                // through its parent.
                var parentLotIdsByOrganizationType = new List<int>();
                if (filter.OrganizationTypeId != null)
                {
                    var queryOrgsByPT = $@"select i.Id from institution i
											where (i.State = 3 or i.State = 4) and i.institutionType = {filter.OrganizationTypeId}";
                    parentLotIdsByOrganizationType = connection.Query<int>(queryOrgsByPT, buffered: true).ToList();
                }

                // Returns one row per scientist per institution and faculty, with FacultyLotId
                // null for people tied straight to the institution. The group by removes
                // duplicates that the join chain produces. The filter's own conditions are spliced
                // in after the fixed ones.
                var queryInitial = @"select 	ar.institutionId as OrganizationLotId,
											ar.institutionByParentId as FacultyLotId,
											i.Name as OrganizationName,
											p.name as ScientistName,
											concat_ws(' ', p.firstNameAlt, p.middleNameAlt, p.lastNameAlt) as ScientistNameAlt,
											p.uin as ScientistUic
											from institution i
												left join academicrank ar
													on ar.institutionid = i.id
												left join academicrankpart arp
													on arp.entityid = ar.id and (arp.state = 3 or arp.state = 4)
												left join rascommit rc
													on rc.id = arp.commitid and (rc.state = 3 or rc.state = 4)
												left join academicdegreepart adp
													on adp.commitid = rc.id and (adp.state = 3 or adp.state = 4)
												left join academicdegree ad
													on ad.id = adp.entityid 
												left join personpart pp
													on pp.id = rc.id
												left join person p
													on pp.entityid = p.id
												where (i.state = 3 or i.state = 4)
														and ad.academicdegreetypeid is not null
														and ar.isRnd = true
														and ad.isRnd = true
														and p.isRnd = true
														" + whereExpr + @"
												group by ar.institutionid, ar.institutionbyparentid, i.name, p.name, ScientistNameAlt, p.uin
												order by i.name, p.name";

                // Buffered, so the rows stay usable after the connection is disposed and can be
                // scanned repeatedly in the loop below.
                var initialOrgs = connection.Query<ScientistPreviewFacultyInitialReportDto>(queryInitial, buffered: true).ToList();

                // Each filter is skipped when unset. When set, an organization passes if either
                // its own lot id or its parent's lot id matches, so faculties of a selected
                // organization are kept too.
                var organizations = context.OrganizationCommits.Include(a => a.OrganizationBasicPart.Entity)
                                                               .Include(a => a.Lot)
                                                               .Include(a => a.OrganizationFinancingInformationPart.Entity)
                                                               .Where(s => ((s.State == CommitState.Actual)
                                                                               || (s.State == CommitState.ActualWithModification))
                                                                               && s.OrganizationBasicPart.Entity.IsActive == true)
                                                               .Where(s => filter.OrganizationLotIds.Any() ? filter.OrganizationLotIds.Contains(s.LotId) || filter.OrganizationLotIds.Contains(s.OrganizationBasicPart.Entity.OrganizationLotId.Value) : true)

                                                               .Where(s => filter.OrganizationTypeId.HasValue ? s.OrganizationBasicPart.Entity.OrganizationTypeId == filter.OrganizationTypeId || parentLotIdsByOrganizationType.Contains(s.OrganizationBasicPart.Entity.OrganizationLotId.Value) : true)
                                                               .Where(s => filter.CurrentLotId.HasValue ? filter.CurrentLotId == s.LotId || s.OrganizationBasicPart.Entity.OrganizationLotId == filter.CurrentLotId : true)
                                                               .Select(t => new ScientistPreviewFacultyReportDto
                                                               {
                                                                   OrganizationLotId = t.LotId,
                                                                   OrganizationName = t.OrganizationBasicPart.Entity.Name,
                                                                   ParentLotId = t.OrganizationBasicPart.Entity.OrganizationLotId
                                                               })
                                                              .OrderBy(s => s.OrganizationName)
                                                              .ToList();

                // Enumerable.Reverse buffers the list, so removing entries from organizations
                // inside this loop does not break enumeration. Entries are visited in descending
                // name order.
                var re = Enumerable.Reverse(organizations);
                foreach (var organization in re)
                {
                    // An entry counts as having data if any row belongs to its lot or to its
                    // parent's lot.
                    if (initialOrgs.Any(t => t.OrganizationLotId == organization.OrganizationLotId || t.OrganizationLotId == organization.ParentLotId))
                    {
                        // A top-level organization takes only rows with no faculty. A faculty
                        // takes rows whose FacultyLotId is its own lot.
                        var isParent = organization.ParentLotId == null;
                        var scientistsToAdd = initialOrgs.Where(e =>
                        {
                            if (isParent)
                                return e.OrganizationLotId == organization.OrganizationLotId && e.FacultyLotId == null;
                            return e.FacultyLotId == organization.OrganizationLotId;
                        }).Select(e => new ScientistPreviewReportDto { ScientistLotId = e.ScientistLotId, ScientistName = e.ScientistName, ScientistNameAlt = e.ScientistNameAlt, ScientistUic = HideUin(e.ScientistUic) }).ToList();

                        // A faculty whose parent is in the list is moved under that parent and
                        // dropped from the top level. If the parent was filtered out, the faculty
                        // stays as a standalone entry with its own scientists.
                        if (organization.ParentLotId != null)
                        {
                            // SingleOrDefault throws if two entries share the parent's lot id.
                            var parent = organizations.SingleOrDefault(e => e.OrganizationLotId == organization.ParentLotId);
                            if (parent != null)
                            {
                                parent.Faculties.Add(
                                    new FacultyPreviewReportDto
                                    {
                                        FacultyName = organization.OrganizationName,
                                        Scientists = scientistsToAdd.OrderBy(e => e.ScientistName).ToList()
                                    });
                                organizations.Remove(organization);
                            }
                            else
                            {
                                organization.Scientists = scientistsToAdd.OrderBy(e => e.ScientistName).ToList();
                            }
                        }
                        else
                        {
                            organization.Scientists = scientistsToAdd.OrderBy(e => e.ScientistName).ToList();
                        }
                    }
                    else
                    {
                        // A faculty with no matching rows is still attached to its parent here. It
                        // is then removed by the pruning step when that parent is visited.
                        if (organization.ParentLotId != null)
                        {
                            var parent = organizations.SingleOrDefault(e => e.OrganizationLotId == organization.ParentLotId);
                            if (parent != null)
                            {
                                parent.Faculties.Add(new FacultyPreviewReportDto { FacultyName = organization.OrganizationName });
                                organizations.Remove(organization);
                            }
                        }
                    }
                    // Reversed so faculties can be removed from the collection while it is being
                    // iterated.
                    foreach (var faculty in Enumerable.Reverse(organization.Faculties))
                    {
                        if (!faculty.Scientists.Any())
                        {
                            organization.Faculties.Remove(faculty);
                        }
                    }
                    // An entry with neither direct scientists nor faculties left is removed from
                    // the result.
                    if (!organization.Scientists.Any() && !organization.Faculties.Any())
                    {
                        organizations.Remove(organization);
                    }
                }

                return organizations;
            }
        }

        /// <summary>
        /// Masks an identifier, keeping only its first six characters. For example, "1234567890"
        /// (10 characters) gives num = 4 and returns "123456****". Null stays null.
        /// </summary>
        private string HideUin(string Uic)
        {
            if (Uic == null)
            {
                return null;
            }

            if (Uic.Length > 6)
            {
                int num = Uic.Length - 6;
                StringBuilder stringBuilder = new StringBuilder(Uic);
                stringBuilder.Remove(6, num);
                stringBuilder.Insert(6, new string('*', num));
                return Uic = stringBuilder.ToString();
            }
            // Values of six characters or fewer, including empty, become a fixed six asterisks, so
            // neither their content nor their length is exposed.
            return "******";
        }
    }
}
