/*
 * Builds a preview report of scientists grouped by organization and faculty, listing for each
 * scientist one academic rank or degree with its research area. Rank or degree rows come from a
 * PostgreSQL query run through Dapper, and GetPriorityItem collapses them to one row per scientist
 * per organization and faculty. These rows are then matched against the organization list read
 * through the Entity Framework context. Faculties are nested under their parent organization,
 * empty faculties and organizations are pruned, and HideUin masks personal identifiers.
 * GetItemsForExport flattens that nested result into rows for export.
 */
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.Reports.Services
{
    public partial class ScientistPreviewFacultyResearchAreaReportService
    {
        /// <summary>
        /// Returns top-level organizations, each holding its own scientists and its faculties with
        /// theirs. A faculty whose parent organization is not among the selected organizations
        /// stays at the top level with its scientists held directly. filter.PartType must be set:
        /// it chooses the SQL query and is passed by .Value to GetPriorityItem.
        /// </summary>
        public ICollection<ScientistPreviewFacultyResearchAreaReportDto> GetScientistPreviewFacultyResearchAreaReport(RisDbContext context, ScientistPreviewFacultyResearchAreaFilterDto filter)
        {
            var connectionString = ConfigurationProvider.Configuration.RegisterDissertationsConnectionString;

            // Dapper opens the closed connection for each query and closes it again; the using
            // block disposes it once the report is built.
            using (IDbConnection db = new NpgsqlConnection(connectionString))
            {
                // The filter's expression text is spliced into the where clause of whichever query
                // is chosen below, after the fixed conditions.
                var expression = filter.GetExpression();
                // Stays empty when no organization type is given; the Entity Framework filter
                // below only reads it when OrganizationTypeId is set.
                var parentLotIdsByOrganizationType = new List<int>();

                if (filter.OrganizationTypeId != null)
                {
                    // Ids of institutions in state 3 or 4 with the requested type. Later, an entry
                    // whose parent lot is one of these ids passes the type filter whatever its own
                    // type is.
                    var getParentLotIdsByOrganizationType = @"select i.Id from institution i
											where (i.State = 3 or i.State = 4) and i.institutionType = @OrganizationTypeId";

                    parentLotIdsByOrganizationType = db.Query<int>(getParentLotIdsByOrganizationType, new { OrganizationTypeId = filter.OrganizationTypeId }, null, true, null, null).ToList();
                }

                string sql = "";

                // Rank query, limited to register type 1 ranks that have both a rank type and a
                // research area. Parts, commits and persons are left-joined with their state
                // filters inside the join conditions, so a rank without a matching person still
                // yields a row, with null scientist columns.
                if (filter.PartType == PartSearchReportTypeEnum.AcademicRank)
                {
                    sql = $@"select 	ar.institutionId as OrganizationLotId,
									ar.institutionByParentId as FacultyLotId,
									i.Name as OrganizationName,
									p.name as ScientistName,
									concat_ws(' ', p.firstNameAlt, p.middleNameAlt, p.lastNameAlt) as ScientistNameAlt,
									p.uin as ScientistUic,
									art.name as AcademicRankDegreeName,
									ar.academicRankTypeId as AcademicRankDegreeTypeId,
									concat_ws(' ',ra.code, ra.name) as AcademicRankDegreeResearchAreaName
								from institution i
								left join academicrank ar
									on ar.institutionid = i.id
								left join academicrankpart arp
									on arp.entityid = ar.id and (arp.state = 3 or arp.state = 4)
								left join academicranktype art
									on ar.academicranktypeid = art.id
								left join researcharea ra
									on ar.researchareaid = ra.id
								left join rascommit rc
									on rc.id = arp.commitid and (rc.state = 3 or rc.state = 4)
								left join personpart pp
									on pp.id = rc.id
								left join person p
									on pp.entityid = p.id
								where (i.state = 3 or i.state = 4)
										and ar.InstitutionRegisterType = 1
										and ar.academicRankTypeId is not null
										and ar.researchAreaId is not null
										{expression}
								group by ar.institutionid, ar.institutionbyparentid, i.name, p.name, ScientistNameAlt, p.uin, art.name, ar.academicRankTypeId, ra.code, ra.name
								order by i.name, p.name";
                }

                // Same shape as the rank query but over academic degrees and their types, so both
                // cases map onto the same initial row type and share all the code that follows.
                if (filter.PartType == PartSearchReportTypeEnum.AcademicDegree)
                {
                    sql = $@"		
									select			ad.institutionId as OrganizationLotId,
													ad.institutionByParentId as FacultyLotId,
													i.Name as OrganizationName,
													p.name as ScientistName,
													concat_ws(' ', p.firstNameAlt, p.middleNameAlt, p.lastNameAlt) as ScientistNameAlt,
													p.uin as ScientistUic,
													adt.name as AcademicRankDegreeName,
													ad.academicDegreeTypeId as AcademicRankDegreeTypeId,
													concat_ws(' ',ra.code, ra.name) as AcademicRankDegreeResearchAreaName
												from institution i
												left join academicdegree ad
													on ad.institutionid = i.id
												left join academicdegreepart adp
													on adp.entityid = ad.id and (adp.state = 3 or adp.state = 4)
												left join academicdegreetype adt
													on ad.academicdegreetypeid = adt.id
												left join researcharea ra
													on ad.researchareaid = ra.id
												left join rascommit rc
													on rc.id = adp.commitid and (rc.state = 3 or rc.state = 4)
												left join personpart pp
													on pp.id = rc.id
												left join person p
													on pp.entityid = p.id
												where (i.state = 3 or i.state = 4)
														and ad.InstitutionRegisterType = 1
														and ad.academicDegreeTypeId is not null
														and ad.researchAreaId is not null
														{expression}
												group by ad.institutionid, ad.institutionbyparentid, i.name, p.name, ScientistNameAlt, p.uin, adt.name, ad.academicDegreeTypeId, ra.code, ra.name
												order by OrganizationName, ScientistName";
                }

                // buffered is true, so every row is read into memory before grouping starts.
                var list = db.Query<ScientistPreviewFacultyResearchAreaInitialReportDto>(sql, null, null, true, null, null).ToList();

                // The key leaves out the rank or degree type, so a scientist holding several ranks
                // or degrees in the same organization and faculty forms one group. For example,
                // rows for one scientist with rank types 3 and 1 share a group and reduce to a
                // single row in the loop below.
                var initialReportGroupedList = list.GroupBy(t => new
                {
                    t.OrganizationLotId,
                    t.FacultyLotId,
                    t.OrganizationName,
                    t.ScientistName,
                    t.ScientistNameAlt,
                    t.ScientistUic
                });

                var groupedList = new List<ScientistPreviewFacultyResearchAreaInitialReportDto>();

                foreach (var group in initialReportGroupedList)
                {
                    var groupedItems = group;

                    // Keeps a single row per group: the one whose type has the highest weight.
                    var priorityItem = GetPriorityItem(groupedItems, filter.PartType.Value);

                    groupedList.Add(priorityItem);
                }

                // Organization list: commits in Correct or Deleted state whose organization is
                // active, narrowed by the optional lot ids, organization type and current lot.
                // Each test accepts a match on either the entry's own lot or its parent's lot. The
                // loops below treat a null ParentLotId as a top-level organization and any other
                // value as a faculty of that parent.
                var reportList = context
                    .OrganizationCommits
                    .Include(a => a.OrganizationBasicPart.Entity)
                    .Include(a => a.Lot)
                    .Where(s => (s.State == ResearchAreaState.Correct || s.State == ResearchAreaState.Deleted) && s.OrganizationBasicPart.Entity.IsActive == true)
                    .Where(s => filter.OrganizationLotIds.Any() ? filter.OrganizationLotIds.Contains(s.LotId) || filter.OrganizationLotIds.Contains(s.OrganizationBasicPart.Entity.OrganizationLotId.Value) : true)
                    .Where(s => filter.OrganizationTypeId != null ? s.OrganizationBasicPart.Entity.OrganizationTypeId == filter.OrganizationTypeId || parentLotIdsByOrganizationType.Contains(s.OrganizationBasicPart.Entity.OrganizationLotId.Value) : true)
                    .Where(s => filter.CurrentLotId != null ? filter.CurrentLotId == s.LotId || s.OrganizationBasicPart.Entity.OrganizationLotId == filter.CurrentLotId : true)
                    .Select(t => new ScientistPreviewFacultyResearchAreaReportDto
                    {
                        OrganizationLotId = t.LotId,
                        OrganizationName = t.OrganizationBasicPart.Entity.Name,
                        ParentLotId = t.OrganizationBasicPart.Entity.OrganizationLotId
                    })
                    .OrderBy(s => s.OrganizationName)
                    .ToList();

                // Enumerable.Reverse buffers the list before yielding, so removing entries from
                // reportList inside the loop does not break the iteration.
                foreach (var organization in reportList.AsEnumerable().Reverse())
                {
                    // True when some scientist row belongs to this entry's lot or to its parent's
                    // lot. A faculty can pass on its parent's rows alone and then gets an empty
                    // scientist list.
                    if (groupedList.Any(t => t.OrganizationLotId == organization.OrganizationLotId || t.OrganizationLotId == organization.ParentLotId))
                    {
                        var isParent = organization.ParentLotId == null ? true : false;

                        // A top-level organization takes the rows filed directly under it with no
                        // faculty. A faculty takes the rows whose FacultyLotId is its own lot,
                        // whatever their organization lot is.
                        var scientists = groupedList
                            .Where(e => isParent ? (e.OrganizationLotId == organization.OrganizationLotId && e.FacultyLotId == null) : e.FacultyLotId == organization.OrganizationLotId)
                            .Select(e => new ScientistPreviewResearchAreaReportDto
                            {
                                ScientistLotId = e.ScientistLotId,
                                ScientistName = e.ScientistName,
                                ScientistNameAlt = e.ScientistNameAlt,
                                ScientistUic = HideUin(e.ScientistUic),
                                AcademicRankDegreeResearchAreaName = e.AcademicRankDegreeResearchAreaName,
                                AcademicRankDegreeName = e.AcademicRankDegreeName
                            })
                            .ToList();

                        if (organization.ParentLotId != null)
                        {
                            // SingleOrDefault throws if two entries share the parent's lot id.
                            // Null means the parent was filtered out, and the faculty then stays
                            // at the top level, holding its scientists directly.
                            var organizationFaculty = reportList.SingleOrDefault(e => e.OrganizationLotId == organization.ParentLotId);

                            if (organizationFaculty != null)
                            {
                                organizationFaculty.Faculties.Add(new FacultyPreviewResearchAreaReportDto
                                {
                                    FacultyName = organization.OrganizationName,
                                    Scientists = scientists.OrderBy(e => e.ScientistName).ToList()
                                });

                                // The faculty now lives under its parent, so it is dropped from
                                // the top level.
                                reportList.Remove(organization);
                            }
                            else
                            {
                                organization.Scientists = scientists.OrderBy(e => e.ScientistName).ToList();
                            }
                        }
                        else
                        {
                            // A top-level organization holds its no-faculty scientists directly,
                            // sorted by name.
                            organization.Scientists = scientists.OrderBy(e => e.ScientistName).ToList();
                        }
                    }
                    else
                    {
                        // With no matching rows, a faculty whose parent is present is still moved
                        // under it, as an entry without scientists. Entries with no present parent
                        // and top-level organizations are left for the final pass.
                        if (organization.ParentLotId != null)
                        {
                            var organizationFaculty = reportList.SingleOrDefault(e => e.OrganizationLotId == organization.ParentLotId);

                            if (organizationFaculty != null)
                            {
                                organizationFaculty.Faculties.Add(new FacultyPreviewResearchAreaReportDto
                                {
                                    FacultyName = organization.OrganizationName
                                });

                                reportList.Remove(organization);
                            }
                        }
                    }

                    // Prunes faculties already attached to this entry. A faculty attached later is
                    // missed here: because the walk runs in reverse name order, this happens when
                    // the faculty sorts before its parent and is reached after it.
                    foreach (var faculty in organization.Faculties.AsEnumerable().Reverse())
                    {
                        if (!faculty.Scientists.Any())
                        {
                            organization.Faculties.Remove(faculty);
                        }
                    }
                }

                // Second pass, again over a buffered reversed copy. It drops the empty faculties
                // the first pass could not see, then every organization left with neither
                // faculties nor scientists.
                foreach (var organization in reportList.AsEnumerable().Reverse())
                {
                    foreach (var faculty in organization.Faculties.AsEnumerable().Reverse())
                    {
                        if (!faculty.Scientists.Any())
                        {
                            organization.Faculties.Remove(faculty);
                        }
                    }

                    if (!organization.Faculties.Any() && !organization.Scientists.Any())
                    {
                        reportList.Remove(organization);
                    }
                }

                return reportList;
            }
        }

        /// <summary>
        /// Keeps the first six characters of the identifier and replaces the rest with stars of the
        /// same count. Example: "ABCDEFGHIJ" has 4 characters past the sixth, so it becomes
        /// "ABCDEF****".
        /// </summary>
        private string HideUin(string Uic)
        {
            if (Uic == null)
            {
                return null;
            }

            if (Uic.Length > 6)
            {
                var amountOfItemsToHide = Uic.Length - 6;

                var builder = new System.Text.StringBuilder(Uic);

                builder.Remove(6, amountOfItemsToHide);
                builder.Insert(6, new string('*', amountOfItemsToHide));

                Uic = builder.ToString();

                return Uic;
            }

            // An identifier of six characters or fewer is hidden completely behind six stars, so
            // its length is hidden too; "ABCDE" returns "******".
            return "******";
        }

        /// <summary>
        /// Picks the row of a group whose type has the highest weight in the table for the part
        /// type. Example with ranks: types 3 and 1 weigh 6 and 11, the maximum 11 belongs to key 1,
        /// so the first row with type 1 is returned. A type id missing from the table throws
        /// KeyNotFoundException. The anonymous-keyed grouping from the caller is accepted here
        /// through IGrouping covariance.
        /// </summary>
        private ScientistPreviewFacultyResearchAreaInitialReportDto GetPriorityItem(IGrouping<object, ScientistPreviewFacultyResearchAreaInitialReportDto> groupedItems, PartSearchReportTypeEnum partType)
        {
            //ACADEMIC RANKS
            Dictionary<int, int> academicRanksDictionary = new Dictionary<int, int>()
            {
                { 1, 11 },
                { 2, 9 },
                { 3, 6 },
                { 4, 7 },
                { 5, 10 },
                { 6, 8 },
                { 7, 5 },
                { 8, 3 },
                { 9, 1 },
                { 10, 0 },
                { 12, 4 },
                { 11, 2 },
                { 13, -1 },
            };

            //ACADEMIC DEGREES
            Dictionary<int, int> academicDegreesDictionary = new Dictionary<int, int>()
            {
                { 1, 1 },
                { 2, 29 },
                { 3, 3 },
                { 4, 4 },
                { 5, 5 },
                { 6, 6 },
                { 7, 28 },
                { 8, 7 },
                { 9, 8 },
                { 10, 9 },
                { 11, 10 },
                { 12, 11 },
                { 13, 12 },
                { 14, 13 },
                { 15, 14 },
                { 16, 15 },
                { 17, 16 },
                { 18, 17 },
                { 19, 18 },
                { 20, 19 },
                { 21, 20 },
                { 22, 21 },
                { 23, 22 },
                { 24, 23 },
                { 25, 24 },
                { 26, 25 },
                { 27, 26 },
                { 28, 27 },
            };

            // Stays empty unless the part type is AcademicRank or AcademicDegree.
            var rankDegreeDictionary = new Dictionary<int, int>();

            if (partType == PartSearchReportTypeEnum.AcademicRank)
            {
                rankDegreeDictionary = academicRanksDictionary;
            }

            if (partType == PartSearchReportTypeEnum.AcademicDegree)
            {
                rankDegreeDictionary = academicDegreesDictionary;
            }

            // Highest weight among the group's types; every group holds at least one row, so Max
            // always has a value.
            var maxRankDegreeValueItemId = groupedItems.ToList().Max(t => rankDegreeDictionary[t.AcademicRankDegreeTypeId]);

            // The weights within each table are distinct, so Single finds exactly one key for the
            // maximum weight.
            var maxRankDegreeItemId = rankDegreeDictionary.Single(t => t.Value == maxRankDegreeValueItemId).Key;

            // If several rows share that type, the first in the group's order is kept.
            var item = groupedItems.First(t => maxRankDegreeItemId == t.AcademicRankDegreeTypeId);

            return item;
        }

        /// <summary>
        /// Flattens the nested report into export rows, in the report's existing order. Each
        /// organization gives a header row carrying only its name. Next come rows for the
        /// scientists it holds directly, under the fixed label "Без факултет" (no faculty), then
        /// rows for each faculty's scientists under that faculty's name. Scientist rows leave
        /// OrganizationName unset and carry no identifier.
        /// </summary>
        public List<ScientistPreviewFacultyResearchAreaExportDto> GetItemsForExport(ICollection<ScientistPreviewFacultyResearchAreaReportDto> reportList)
        {
            var exportList = new List<ScientistPreviewFacultyResearchAreaExportDto>();

            foreach (var organization in reportList)
            {
                exportList.Add(new ScientistPreviewFacultyResearchAreaExportDto
                {
                    OrganizationName = organization.OrganizationName
                });

                foreach (var scientist in organization.Scientists)
                {
                    exportList.Add(new ScientistPreviewFacultyResearchAreaExportDto
                    {
                        FacultyName = "Без факултет",
                        ScientistName = scientist.ScientistName,
                        ScientistNameAlt = scientist.ScientistNameAlt,
                        AcademicRankDegreeName = scientist.AcademicRankDegreeName,
                        AcademicRankDegreeResearchAreaName = scientist.AcademicRankDegreeResearchAreaName
                    });
                }

                // Faculty rows follow the organization's direct scientists. A faculty with no
                // scientists adds no rows, which the earlier pruning already ensures.
                foreach (var faculty in organization.Faculties)
                {
                    foreach (var scientist in faculty.Scientists)
                    {
                        exportList.Add(new ScientistPreviewFacultyResearchAreaExportDto
                        {
                            FacultyName = faculty.FacultyName,
                            ScientistName = scientist.ScientistName,
                            ScientistNameAlt = scientist.ScientistNameAlt,
                            AcademicRankDegreeName = scientist.AcademicRankDegreeName,
                            AcademicRankDegreeResearchAreaName = scientist.AcademicRankDegreeResearchAreaName
                        });
                    }
                }
            }

            return exportList;
        }
    }
}
