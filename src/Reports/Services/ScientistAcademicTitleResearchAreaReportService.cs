/*
 * Builds a per-organization report of scientists' academic ranks, degrees and publication counts
 * by combining raw SQL, run through Dapper against a PostgreSQL register, with an Entity Framework
 * query for organizations. The report method loads rank and degree rows and uses GetPriorityItem
 * to reduce each scientist's rows in an organization and faculty to one row per part type.
 * CalculateScientistsRanksPerOrganization then tallies those rows per faculty, and the faculties
 * are summed into organization totals. The insertedScientists field is reset at the start of each
 * report, filled while tallying and read afterwards for head counts. FormatForExport flattens the
 * nested result into one list of organization and faculty rows.
 */
using Dapper;
using Npgsql;
using System;
using LanriZa.Resources;
using LanriZa.Infrastructure.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using LanriZa.Reports.Enums;
using LanriZa.Reports.Dtos;
using LanriZa.OrganizationModule;

namespace LanriZa.Reports.Services
{
    public class ScientistAcademicTitleResearchAreaReportService
    {
        /// <summary>
        /// Scientists already counted in this report, keyed in practice by scientist lot,
        /// organization lot and faculty lot. It de-duplicates publication counts and supplies each
        /// faculty's ScientistCount.
        /// </summary>
        private List<ScientistPreviewFacultyResearchAreaInitialReportDto> insertedScientists;

        /// <summary>
        /// Returns one row per top-level organization that has at least one matching rank or degree
        /// row, each with a "Без факултет" faculty first and then one faculty per faculty lot
        /// found. Organization totals are sums over those faculties. The filter is mutated, because
        /// its PartType is overwritten before each expression is built.
        /// </summary>
        public ICollection<ScientistAcademicTitleResearchAreaDto> GetScientistAcademicTitleResearchAreaReport(RisDbContext context, 
            ScientistAcademicTitleResearchAreaReportFilterDto filter, List<PartSearchReportTypeEnum> partFilterTypes)
        {
            // Both queries share this connection. Dapper opens a closed connection for each Query
            // call and closes it again, so no explicit Open is needed.
            using (var cii = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                // Must be reset before tallying starts. Otherwise scientists from an earlier call
                // on the same instance would suppress publication counts and inflate head counts.
                insertedScientists = new List<ScientistPreviewFacultyResearchAreaInitialReportDto>();

                var where = "";

                string rankListQuery = "";
                string degreeListQuery = "";

                // Each part type gets its own filter expression, so PartType is set just before
                // GetExpression is called.
                if (partFilterTypes.Contains(PartSearchReportTypeEnum.AcademicRank))
                {
                    filter.PartType = PartSearchReportTypeEnum.AcademicRank;
                    where = filter.GetExpression();

                    // Produces one row per institution, faculty, scientist lot, rank type and
                    // research area, with the distinct count of that commit's publication parts.
                    // The conditions on ar in the where clause drop institutions that have no
                    // rank. The literal PartType column is read back later to tell rank rows from
                    // degree rows. The filter fragment sits directly after the last fixed
                    // condition, so it must be empty or begin with a connective.
                    rankListQuery = $@"select 	ar.institutionId as OrganizationLotId,
										ar.institutionByParentId as FacultyLotId,
										i.Name as OrganizationName,
										rc.lotId as ScientistLotId,
										p.name as ScientistName,
										concat_ws(' ', p.firstNameAlt, p.middleNameAlt, p.lastNameAlt) as ScientistNameAlt,
										p.uin as ScientistUic,
										art.name as AcademicRankDegreeName,
										ar.academicRankTypeId as AcademicRankDegreeTypeId,
										concat_ws(' ',ra.code, ra.name) as AcademicRankDegreeResearchAreaName,
										count(distinct pbp.id) as PublicationCount,
										cast(1 as integer) as PartType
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
												left join publicationpart pbp 
													on pbp.commitid = rc.id and (pbp.state = 3 or pbp.state = 4)
												left join publication pb
															on pb.id = pbp.entityid
											where (i.state = 3 or i.state = 4)
													and ar.InstitutionRegisterType = 1
													and ar.academicRankTypeId is not null
													and ar.researchAreaId is not null
													{where}
												group by ar.institutionid, ar.institutionbyparentid, i.name, rc.lotId, p.name, ScientistNameAlt, p.uin, art.name, ar.academicRankTypeId, ra.code, ra.name
												order by i.name, p.name"; 
                }

                var scientistsWithRanks = new List<ScientistPreviewAcademicTitleResearchAreaInitialReportDto>();
                if (partFilterTypes.Contains(PartSearchReportTypeEnum.AcademicRank))
                {
                    // The query runs only when rank is requested. Otherwise the list stays empty
                    // and no rank rows reach the tallies.
                    scientistsWithRanks = cii.Query<ScientistPreviewAcademicTitleResearchAreaInitialReportDto>(rankListQuery).ToList();
                }

                if (partFilterTypes.Contains(PartSearchReportTypeEnum.AcademicDegree))
                {
                    filter.PartType = PartSearchReportTypeEnum.AcademicDegree;
                    where = filter.GetExpression();

                    // Mirrors the rank query over the degree tables, with PartType 2 marking
                    // degree rows.
                    degreeListQuery = $@"
									select			ad.institutionId as OrganizationLotId,
													ad.institutionByParentId as FacultyLotId,
													i.Name as OrganizationName,
													rc.lotId as ScientistLotId,
													p.name as ScientistName,
													concat_ws(' ', p.firstNameAlt, p.middleNameAlt, p.lastNameAlt) as ScientistNameAlt,
													p.uin as ScientistUic,
													adt.name as AcademicRankDegreeName,
													ad.academicDegreeTypeId as AcademicRankDegreeTypeId,
													concat_ws(' ',ra.code, ra.name) as AcademicRankDegreeResearchAreaName,
													count(distinct pbp.id) as PublicationCount,
													cast(2 as integer) as PartType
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
												left join publicationpart pbp 
													on pbp.commitid = rc.id and (pbp.state = 3 or pbp.state = 4)
												left join publication pb
															on pb.id = pbp.entityid
											where (i.state = 3 or i.state = 4)
													and ad.InstitutionRegisterType = 1
													and ad.academicDegreeTypeId is not null
													and ad.researchAreaId is not null
													{where}
												group by ad.institutionid, ad.institutionbyparentid, i.name, rc.lotid, p.name, ScientistNameAlt, p.uin, adt.name, ad.academicDegreeTypeId, ra.code, ra.name
												order by OrganizationName, ScientistName";
                }

                var scientistsWithdegrees = new List<ScientistPreviewAcademicTitleResearchAreaInitialReportDto>();
                if (partFilterTypes.Contains(PartSearchReportTypeEnum.AcademicDegree))
                {
                    scientistsWithdegrees = cii.Query<ScientistPreviewAcademicTitleResearchAreaInitialReportDto>(degreeListQuery).ToList();
                }


                // A scientist with several ranks or research areas in the same organization and
                // faculty falls into one group. The key uses names and UIC rather than the
                // scientist lot.
                var rankScietistsGrouped = scientistsWithRanks.GroupBy(t =>
                            new
                            {
                                t.OrganizationLotId,
                                t.FacultyLotId,
                                t.OrganizationName,
                                t.ScientistName,
                                t.ScientistNameAlt,
                                t.ScientistUic
                            }).ToList();

                var degreeScietistsGrouped = scientistsWithdegrees.GroupBy(t =>
                            new
                            {
                                t.OrganizationLotId,
                                t.FacultyLotId,
                                t.OrganizationName,
                                t.ScientistName,
                                t.ScientistNameAlt,
                                t.ScientistUic
                            }).ToList();


                // Holds at most one rank row and one degree row per scientist group, with ranks
                // first. Because of that order, a scientist's publication count is taken from the
                // rank row when one exists.
                List<ScientistPreviewAcademicTitleResearchAreaInitialReportDto> rankAndDegreeGrouped = new List<ScientistPreviewAcademicTitleResearchAreaInitialReportDto>();

                foreach (var groupedItem in rankScietistsGrouped)
                {
                    // Keeps only the highest-priority rank row, so each scientist adds to exactly
                    // one rank counter per organization and faculty.
                    var priorityItem = GetPriorityItem(groupedItem, PartSearchReportTypeEnum.AcademicRank);
                    rankAndDegreeGrouped.Add(priorityItem);
                }

                foreach (var groupedItem in degreeScietistsGrouped)
                {
                    var priorityItem = GetPriorityItem(groupedItem, PartSearchReportTypeEnum.AcademicDegree);
                    rankAndDegreeGrouped.Add(priorityItem);
                }

                // Loads organizations and their faculties in one list. Top-level organizations are
                // identified below by a null ParentLotId, and faculty names are looked up by lot
                // id.
                var result = context.OrganizationCommits
                                .Where(a => (a.State == PartStateEnum.Imported || a.State == PartStateEnum.Approved) && a.OrganizationBasicPart.Entity.IsActive == true)
                                .Where(s => filter.OrganizationLotIds.Any() ? filter.OrganizationLotIds.Contains(s.LotId) : true)
                                .Where(s => filter.CurrentLotId.HasValue ? (filter.CurrentLotId == s.LotId || s.OrganizationBasicPart.Entity.OrganizationLotId == filter.CurrentLotId) : true)
                                .Include(a => a.OrganizationBasicPart.Entity)
                                .Include(a => a.Lot)
                                .Select(t => new ScientistAcademicTitleResearchAreaDto
                                {
                                    OrganizationLotId = t.LotId,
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
                                    DoctorOfScienceCount = 0,
                                    ParentLotId = t.OrganizationBasicPart.Entity.OrganizationLotId
                                })
                                .OrderBy(e => e.OrganizationName)
                                .ToList();

                var scientistAcademicTitleResearchAreaDtos = new List<ScientistAcademicTitleResearchAreaDto>();

                // Only top-level organizations become report rows. Faculty rows from result serve
                // just as a name lookup.
                foreach (var organization in result.Where(t => t.ParentLotId == null))
                {
                    // Organizations with no picked rank or degree row are left out of the report
                    // entirely.
                    if (rankAndDegreeGrouped.Any(t => t.OrganizationLotId == organization.OrganizationLotId))
                    {
                        ScientistAcademicTitleResearchAreaDto scientistAcademicTitleResearchArea = new ScientistAcademicTitleResearchAreaDto();
                        scientistAcademicTitleResearchArea.OrganizationName = organization.OrganizationName;

                        // Rows that have a faculty are split by faculty lot. Rows without one are
                        // collected separately into the no-faculty bucket.
                        var facultyGroups = rankAndDegreeGrouped.Where(t => t.OrganizationLotId == organization.OrganizationLotId && t.FacultyLotId.HasValue)
                                                                        .GroupBy(t => new
                                                                            {
                                                                                t.OrganizationLotId,
                                                                                t.FacultyLotId,
                                                                                t.OrganizationName
                                                                            }).ToList();
                        var scientistsWithFreeFaculty = rankAndDegreeGrouped.Where(t => t.OrganizationLotId == organization.OrganizationLotId && !t.FacultyLotId.HasValue).ToList();

                        ScientistFacultyAcademicTitleResearchAreaDto facultyForAdd = new ScientistFacultyAcademicTitleResearchAreaDto();
                        facultyForAdd.OrganizationName = "Без факултет";
                        // Tallying must run before the count on the next line, because it is what
                        // adds the scientists to insertedScientists.
                        CalculateScientistsRanksPerOrganization(scientistsWithFreeFaculty, facultyForAdd);
                        // ParentLotId is null for every organization in this loop, so this counts
                        // the scientists recorded with no faculty lot.
                        facultyForAdd.ScientistCount = insertedScientists.Where(t => organization.OrganizationLotId == t.OrganizationLotId && organization.ParentLotId == t.FacultyLotId).Count();
                        scientistAcademicTitleResearchArea.Faculties.Add(facultyForAdd);

                        foreach (var groupedByFaculty in facultyGroups)
                        {

                            ScientistFacultyAcademicTitleResearchAreaDto facultyForAddLocal = new ScientistFacultyAcademicTitleResearchAreaDto();
                            // If the faculty lot is missing from result, the name is null. If it
                            // matches more than one entry, SingleOrDefault throws.
                            facultyForAddLocal.OrganizationName = result.SingleOrDefault(t => t.OrganizationLotId == groupedByFaculty.Key.FacultyLotId)?.OrganizationName;
                            CalculateScientistsRanksPerOrganization(groupedByFaculty.ToList(), facultyForAddLocal);
                            // Counts distinct scientists in this faculty. A scientist with both a
                            // rank row and a degree row is counted once here but still adds to one
                            // rank counter and one degree counter.
                            facultyForAddLocal.ScientistCount = insertedScientists.Where(t => groupedByFaculty.Key.OrganizationLotId == t.OrganizationLotId && groupedByFaculty.Key.FacultyLotId == t.FacultyLotId).Count();
                            scientistAcademicTitleResearchArea.Faculties.Add(facultyForAddLocal);
                        }

                        // Organization totals are only sums over their faculties, including the
                        // no-faculty bucket, and they are never recomputed from the raw rows.
                        foreach (var faculty in scientistAcademicTitleResearchArea.Faculties)
                        {
                            scientistAcademicTitleResearchArea.ScientistCount += faculty.ScientistCount;
                            scientistAcademicTitleResearchArea.ScientistWithContract += faculty.ScientistWithContract;
                            scientistAcademicTitleResearchArea.ScientistWithoutContract += faculty.ScientistWithoutContract;
                            scientistAcademicTitleResearchArea.ScientistWithoutTitleCount += faculty.ScientistWithoutTitleCount;
                            scientistAcademicTitleResearchArea.ScientistProfessorCount += faculty.ScientistProfessorCount;
                            scientistAcademicTitleResearchArea.ScientistDocentCount += faculty.ScientistDocentCount;
                            scientistAcademicTitleResearchArea.ScientistAssistantCount += faculty.ScientistAssistantCount;
                            scientistAcademicTitleResearchArea.ScientistChiefAssistantCount += faculty.ScientistChiefAssistantCount;
                            scientistAcademicTitleResearchArea.PublicationCount += faculty.PublicationCount;
                            scientistAcademicTitleResearchArea.DoctorCount += faculty.DoctorCount;
                            scientistAcademicTitleResearchArea.DoctorOfScienceCount += faculty.DoctorOfScienceCount;
                        }

                        scientistAcademicTitleResearchAreaDtos.Add(scientistAcademicTitleResearchArea);
                    }
                }

                // The rows are sorted by name again, because the loop above follows result's
                // order, which is already sorted by name.
                return scientistAcademicTitleResearchAreaDtos.OrderBy(t => t.OrganizationName).ToList();

            }

        }

        /// <summary>
        /// Adds each row to the faculty counters by part type. It records a scientist in
        /// insertedScientists the first time the scientist is seen for an organization and faculty,
        /// and adds that row's publication count only then.
        /// </summary>
        private void CalculateScientistsRanksPerOrganization(List<ScientistPreviewAcademicTitleResearchAreaInitialReportDto> scientists, ScientistFacultyAcademicTitleResearchAreaDto facultyForAdd)
        {
            foreach (var scientist in scientists)
            {
                if (scientist.PartType == PartSearchReportTypeEnum.AcademicRank)
                {
                    // In effect each rank row adds to exactly one title counter and to exactly one
                    // of the two contract counters. For example, a Docent row adds 1 to
                    // ScientistDocentCount and 1 to ScientistWithoutContract.
                    switch (scientist.AcademicRankDegreeTypeId)
                    {
                        // Only this rank type counts as with contract, and it adds to no title
                        // counter.
                        case (int)AcademicRankType.MembersOfFacultiesAndInstitutes:
                            facultyForAdd.ScientistWithContract += 1;
                            break;
                        case (int)AcademicRankType.Professor:
                        case (int)AcademicRankType.ProfessorWithoutRank:
                            facultyForAdd.ScientistProfessorCount += 1;
                            facultyForAdd.ScientistWithoutContract += 1;
                            break;
                        case (int)AcademicRankType.Docent:
                        case (int)AcademicRankType.DocentWithoutRank:
                            facultyForAdd.ScientistDocentCount += 1;
                            facultyForAdd.ScientistWithoutContract += 1;
                            break;
                        case (int)AcademicRankType.SeniorAssistantProfessor:
                        case (int)AcademicRankType.SeniorAssistantProfessorWithoutRank:
                            facultyForAdd.ScientistChiefAssistantCount += 1;
                            facultyForAdd.ScientistWithoutContract += 1;
                            break;
                        case (int)AcademicRankType.AssistantProfessor:
                        case (int)AcademicRankType.AssistantProfessorWithoutRank:
                            facultyForAdd.ScientistAssistantCount += 1;
                            facultyForAdd.ScientistWithoutContract += 1;
                            break;
                        // Any rank type not listed above counts as without title and without
                        // contract.
                        default:
                            facultyForAdd.ScientistWithoutTitleCount += 1;
                            facultyForAdd.ScientistWithoutContract += 1;
                            break;
                    }

                    // The key includes the faculty lot, so a scientist in two faculties is counted
                    // and credited with publications in each of them.
                    if (!insertedScientists.Any(t => t.ScientistLotId == scientist.ScientistLotId 
                                                                            && t.OrganizationLotId == scientist.OrganizationLotId 
                                                                            && t.FacultyLotId == scientist.FacultyLotId))
                    {
                        facultyForAdd.PublicationCount += scientist.PublicationCount;
                        insertedScientists.Add(scientist);
                    }

                }

                if (scientist.PartType == PartSearchReportTypeEnum.AcademicDegree)
                {
                    var degreeTypeId = scientist.AcademicRankDegreeTypeId;
                    // Type id 1 adds to DoctorCount, and every id above 1 except 7 adds to
                    // DoctorOfScienceCount. Id 7, and any id below 1, adds to neither counter.
                    if (degreeTypeId == 1)
                    {
                        facultyForAdd.DoctorCount += 1;
                    }
                    else if (degreeTypeId > 1 && degreeTypeId != 7)
                    {
                        facultyForAdd.DoctorOfScienceCount += 1;
                    }


                    // If the same scientist's rank row was processed first, this finds it, and the
                    // degree row's publications are not added again.
                    if (!insertedScientists.Any(t => t.ScientistLotId == scientist.ScientistLotId
                                                                            && t.OrganizationLotId == scientist.OrganizationLotId
                                                                            && t.FacultyLotId == scientist.FacultyLotId))
                    {
                        facultyForAdd.PublicationCount += scientist.PublicationCount;
                        insertedScientists.Add(scientist);
                    }
                }
            }
        }

        /// <summary>
        /// Picks from a group the row whose type id has the highest score in the map for the part
        /// type. For example, rank rows with types 1 and 2 score 11 and 9, so the row with type 1
        /// wins. Degree rows with types 1 and 2 score 1 and 29, so type 2 wins.
        /// </summary>
        private ScientistPreviewAcademicTitleResearchAreaInitialReportDto GetPriorityItem(IGrouping<object, ScientistPreviewAcademicTitleResearchAreaInitialReportDto> groupedItems, PartSearchReportTypeEnum partType)
        {
            // The scores in each map are distinct, which the reverse lookup by value below relies
            // on. Both maps are rebuilt on every call.
            Dictionary<int, int> rankDictionary = new Dictionary<int, int>() { { 1, 11 }, { 2, 9 }, { 3, 6 }, { 4, 7 }, { 5, 10 }, { 6, 8 }, { 7, 5 }, { 8, 3 }, { 9, 1 }, { 10, 0 }, { 12, 4 }, { 11, 2 }, { 13, -1 } };
            Dictionary<int, int> degreeDictionary = new Dictionary<int, int>() { { 1, 1 }, { 2, 29 }, { 3, 3 }, { 4, 4 }, { 5, 5 }, { 6, 6 }, { 7, 28 }, { 8, 7 }, { 9, 8 }, { 10, 9 }, { 11, 10 }, { 12, 11 }, { 13, 12 }, { 14, 13 }, { 15, 14 }, { 16, 15 }, { 17, 16 }, { 18, 17 }, { 19, 18 }, { 20, 19 }, { 21, 20 }, { 22, 21 }, { 23, 22 }, { 24, 23 }, { 25, 24 }, { 26, 25 }, { 27, 26 }, { 28, 27 } };

            Dictionary<int, int> rankDegreeDictionary = new Dictionary<int, int>();

            // For any other part type the map stays empty, and the indexer below throws.
            if (partType == PartSearchReportTypeEnum.AcademicRank)
            {
                rankDegreeDictionary = rankDictionary;
            }
            else if (partType == PartSearchReportTypeEnum.AcademicDegree)
            {
                rankDegreeDictionary = degreeDictionary;
            }

            // A type id missing from the chosen map throws KeyNotFoundException. Groups are never
            // empty, so Max always has input.
            var maxRankDegreeValueItemId = groupedItems.ToList().Max(t => rankDegreeDictionary[t.AcademicRankDegreeTypeId]);
            // The reverse lookup works only because no two keys share a score.
            var maxRankDegreeItemId = rankDegreeDictionary.Single(t => t.Value == maxRankDegreeValueItemId).Key;
            // If several rows in the group share the winning type, the first of them in query
            // order is returned.
            return groupedItems.First(t => maxRankDegreeItemId == t.AcademicRankDegreeTypeId);
        }

        /// <summary>
        /// Flattens the list in place. Each organization gets a 1-based OrderNumber and the bold
        /// flag, and its faculties become non-bold rows directly after it. The faculty lists are
        /// emptied as they are copied. For example, [A(f1, f2), B(f3)] becomes [A, f1, f2, B, f3],
        /// with A numbered 1 and B numbered 2.
        /// </summary>
        public List<ScientistAcademicTitleResearchAreaDto> FormatForExport(List<ScientistAcademicTitleResearchAreaDto> result)
        {
            var orderNumber = result.Count;

            // Reverse buffers the original rows before the loop starts, so the inserts below do
            // not disturb it. Walking backwards leaves the positions of the organizations still to
            // be visited unchanged.
            foreach (var researchResAreaInstitute in result.AsEnumerable().Reverse())
            {
                researchResAreaInstitute.OrderNumber = orderNumber;
                researchResAreaInstitute.BoldExcelField = true;

                // Faculty rows are inserted just after their organization's current position.
                var indexOf = result.IndexOf(researchResAreaInstitute) + 1;


                // Inserting the faculties in reverse at the same index leaves them in their
                // original order. Reverse also buffers them, so removing items from Faculties
                // inside this loop is possible.
                foreach (var faculties in researchResAreaInstitute.Faculties.AsEnumerable().Reverse())
                {
                    // Faculty rows copy only the counters and name. OrderNumber and lot ids keep
                    // their defaults.
                    result.Insert(indexOf, new ScientistAcademicTitleResearchAreaDto
                    {
                        BoldExcelField = false,
                        DoctorCount = faculties.DoctorCount,
                        DoctorOfScienceCount = faculties.DoctorOfScienceCount,
                        OrganizationName = faculties.OrganizationName,
                        PublicationCount = faculties.PublicationCount,
                        ScientistAssistantCount = faculties.ScientistAssistantCount,
                        ScientistChiefAssistantCount = faculties.ScientistChiefAssistantCount,
                        ScientistCount = faculties.ScientistCount,
                        ScientistDocentCount = faculties.ScientistDocentCount,
                        ScientistProfessorCount = faculties.ScientistProfessorCount,
                        ScientistWithContract = faculties.ScientistWithContract,
                        ScientistWithoutContract = faculties.ScientistWithoutContract,
                        ScientistWithoutTitleCount = faculties.ScientistWithoutTitleCount
                    });
                    researchResAreaInstitute.Faculties.Remove(faculties);
                }

                // Counting down from result.Count while walking backwards numbers the
                // organizations 1 to N in their original order.
                orderNumber--;
            }

            return result;
        }
    }
}
