/*
 * Builds a per-organization report of scientists by academic rank, degree and publications. It
 * combines a raw SQL aggregate run through Dapper on a PostgreSQL connection with the list of
 * organizations loaded through Entity Framework. SQL rows are deduplicated per scientist and
 * counted into each organization's DTO. Child organizations are then folded into their parent's
 * Faculties list and removed from the top level, and empty entries are dropped. Finally, each
 * parent that has faculties gets a leading "Без факултет" row for its own scientists, and its
 * totals are recomputed to include all of its faculties.
 */
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;


namespace LanriZa.Reports.Services
{
    /// <summary>
    /// Holds no state; all work happens inside the single report method, so one instance can serve
    /// repeated calls.
    /// </summary>
    public class ScientistAcademicTitleReportService
    {
        /// <summary>
        /// Returns top-level organizations sorted by name, each carrying its faculties' counters.
        /// The filter is used twice: its SQL expression narrows the raw rows, and its
        /// OrganizationLotIds and CurrentLotId narrow the organization list from context.
        /// </summary>
        public ICollection<ScientistAcademicTitleDto> GetScientistAcademicTitleReport(
            RisDbContext context,
            ScientistAcademicTitleReportFilterDto filter)
        {
            // The dissertations register is reached through its own Npgsql connection rather than
            // through context; the using block disposes it once the method returns.
            using (var conn = new Npgsql.NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                // The returned text is spliced verbatim into the SQL after the ar.isRnd condition
                // and before the group by, so it must be valid SQL continuing that where clause.
                var expression = filter.GetExpression();
                // Rows are grouped per organization, parent institution, scientist lot and rank
                // alias, so a scientist holding several ranks yields several rows. The degree sums
                // count joined degree rows of type 2 and of type 1 separately. The where
                // conditions on p.isRnd and ar.isRnd drop any commit that has no matching person
                // or academic rank, despite the left joins.
                var query = $@"select i.id as OrganizationLotId,
									i.Name as OrganizationName,
									ar.InstitutionByParentId as FacultyLotId,
									rc.LotId as ScientistLotId,
									art.Alias as AcademicRankAlias,
									sum(case when ad.AcademicDegreeTypeId = 2 then 1 else 0 end) as DoctorOfScienceTitleCount,
									sum(case when ad.AcademicDegreeTypeId = 1 then 1 else 0 end) as DoctorTitleCount,
									count(distinct pb.Id) as PublicationCount
									from rascommit rc
										left join personpart pp
											on pp.id = rc.id and (pp.state = 3 or pp.state = 4)
										left join person p
											on pp.entityid = p.id 
										left join academicrankpart arp
											on arp.commitid = rc.id and (arp.state = 3 or arp.state = 4)
										left join academicrank ar
											on ar.id = arp.entityid
										left join academicranktype art
											on ar.academicranktypeid = art.id
										left join academicdegreepart adp
											on adp.commitid = rc.id and (adp.state = 3 or adp.state = 4) 
										left join academicdegree ad
											on adp.entityid = ad.id and ad.isRnd = true
										left join institution i
											on i.id = ar.institutionid and (i.state = 3 or i.state = 4)
										left join publicationpart pbp
											on pbp.commitid = rc.id and (pbp.state = 3 or pbp.state = 4)
										left join publication pb
											on pbp.entityid = pb.id
										where (rc.state = 3 or rc.state = 4) 
										and p.isRnd = true
										and ar.isRnd = true
										{expression}
									group by i.id, i.name, ar.InstitutionByParentId, rc. lotid, art.alias
									order by i.name";
                // Dapper's commandTimeout is in seconds, so the aggregate may run for up to four
                // minutes before failing.
                var result = conn.Query<ScientistAcademicTitleInitialQueryReportDto>(query, commandTimeout: 240).ToList();
                // An empty OrganizationLotIds list applies no lot restriction. A set CurrentLotId
                // keeps that lot plus every organization whose OrganizationLotId points to it. All
                // counters start at zero and are filled from result below; ParentLotId tells
                // children from top-level organizations.
                var organizationScientist = context
                    .OrganizationCommits
                    .Include(a => a.OrganizationBasicPart.Entity)
                    .Include(a => a.Lot)
                    .Where(s => (s.State == NotableSetState.Accepted || s.State == NotableSetState.Deactivated)
                            && s.OrganizationBasicPart.Entity.IsActive == true)
                    .Where(s => filter.OrganizationLotIds.Any() ? filter.OrganizationLotIds.Contains(s.LotId) : true)
                    .Where(s => filter.CurrentLotId.HasValue ?
                            filter.CurrentLotId == s.LotId ||
                            s.OrganizationBasicPart.Entity.OrganizationLotId == filter.CurrentLotId : true)
                    .Select(t => new ScientistAcademicTitleDto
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

                // Enumerable.Reverse buffers the whole list before yielding, so the Remove calls
                // inside this loop do not disturb the iteration. The walk runs from the last name
                // down to the first.
                foreach (var organization in Enumerable.Reverse(organizationScientist))
                {
                    // Проверка дали има резултат от първоначалната заявка за организацията или търсен в друга организация по идентификатор родител.
                    if (result.Any(t => t.OrganizationLotId == organization.OrganizationLotId || t.FacultyLotId == organization.OrganizationLotId))
                    {
                        // An organization with no parent only takes rows that name it directly and
                        // have no faculty. A child only takes rows whose FacultyLotId equals its
                        // lot.
                        var isParent = !organization.ParentLotId.HasValue;
                        // ToList copies the matching rows, so removing duplicates below changes
                        // only this local list and not result.
                        var scientists = result.Where(t =>
                                (
                                    isParent ? t.OrganizationLotId == organization.OrganizationLotId && t.FacultyLotId == null :
                                        t.FacultyLotId == organization.OrganizationLotId))
                                                                              .ToList();

                        // Per scientist, rows not aliased "employmentcontract" sort first (false
                        // before true), then by alias descending; the first row is kept and the
                        // rest are removed. For example, professor, docent and employmentcontract
                        // rows keep only professor, since "professor" > "docent". A null alias
                        // sorts after any named alias in the descending step.
                        foreach (var scientist in scientists.GroupBy(x => x.ScientistLotId)
                                                        .Select(x => x.OrderBy(y => y.AcademicRankAlias == "employmentcontract")
                                                                      .ThenByDescending(y => y.AcademicRankAlias)
                                                                      .Skip(1)
                                                                      .ToList())
                                                        .SelectMany(x => x)
                                                        .ToList())
                                scientists.Remove(scientist);

                        // Each kept row stands for one scientist, so each raises exactly one of
                        // the six rank/contract counters below.
                        foreach (var personData in scientists)
                        {

                            // The kept row's distinct publication count is added, so publications
                            // on a scientist's dropped duplicate rows are not counted.
                            organization.PublicationCount += personData.PublicationCount;

                            // A scientist counts as a doctor of science or as a doctor, never
                            // both; the type-2 count wins when both are present.
                            if (personData.DoctorOfScienceTitleCount > 0)
                            {
                                organization.DoctorOfScienceCount++;
                            }
                            else if (personData.DoctorTitleCount > 0)
                            {
                                organization.DoctorCount++;
                            }

                            // Any alias not listed, null included, is counted as without title;
                            // every case except "employmentcontract" also counts as without
                            // contract.
                            switch (personData.AcademicRankAlias)
                            {
                                case "employmentcontract":
                                    organization.ScientistWithContract++;
                                    break;
                                case "professor":
                                    organization.ScientistProfessorCount++;
                                    organization.ScientistWithoutContract++;
                                    break;
                                case "docent":
                                    organization.ScientistDocentCount++;
                                    organization.ScientistWithoutContract++;
                                    break;
                                case "chiefassistantprofessor":
                                    organization.ScientistChiefAssistantCount++;
                                    organization.ScientistWithoutContract++;
                                    break;
                                case "assistant":
                                    organization.ScientistAssistantCount++;
                                    organization.ScientistWithoutContract++;
                                    break;
                                default:
                                    organization.ScientistWithoutTitleCount++;
                                    organization.ScientistWithoutContract++;
                                    break;
                            }
                        }

                        // Because each kept row raised exactly one of these six counters, this sum
                        // equals the number of kept scientists.
                        organization.ScientistCount = organization.ScientistWithContract + organization.ScientistProfessorCount + organization.ScientistDocentCount +
                            organization.ScientistChiefAssistantCount + organization.ScientistAssistantCount + organization.ScientistWithoutTitleCount;
                    }

                    // A null ParentLotId compares false here, so only children are folded into a
                    // parent.
                    if (organization.ParentLotId > 0)
                    {
                        // The parent is looked up in the live list, so a parent already removed in
                        // this loop is not found; SingleOrDefault throws if two entries share the
                        // lot id.
                        var parent = organizationScientist.SingleOrDefault(e => e.OrganizationLotId == organization.ParentLotId);
                        if (parent != null)
                        {
                            // Used only to test whether any counter is non-zero, so counting
                            // ScientistCount twice does not matter.
                            var scientistsResultCount = organization.ScientistCount + organization.ScientistWithContract + organization.ScientistProfessorCount +
                                organization.ScientistDocentCount + organization.ScientistChiefAssistantCount + organization.ScientistAssistantCount + organization.ScientistWithoutTitleCount +
                                organization.ScientistWithoutContract + organization.DoctorCount + organization.DoctorOfScienceCount + organization.PublicationCount;

                            if (scientistsResultCount > 0)
                            {
                                // Only a child with at least one non-zero counter becomes a
                                // faculty row of its parent.
                                parent.Faculties.Add(new ScientistFacultyAcademicTitleDto
                                {
                                    DoctorCount = organization.DoctorCount,
                                    DoctorOfScienceCount = organization.DoctorOfScienceCount,
                                    OrganizationName = organization.OrganizationName,
                                    PublicationCount = organization.PublicationCount,
                                    ScientistAssistantCount = organization.ScientistAssistantCount,
                                    ScientistChiefAssistantCount = organization.ScientistChiefAssistantCount,
                                    ScientistCount = organization.ScientistCount,
                                    ScientistDocentCount = organization.ScientistDocentCount,
                                    ScientistProfessorCount = organization.ScientistProfessorCount,
                                    ScientistWithContract = organization.ScientistWithContract,
                                    ScientistWithoutContract = organization.ScientistWithoutContract,
                                    ScientistWithoutTitleCount = organization.ScientistWithoutTitleCount,
                                });
                            }

                            // The child leaves the top-level list once its parent is found,
                            // whether or not it was copied in.
                            organizationScientist.Remove(organization);
                        }
                    }
                }

                // A second buffered reverse walk drops entries whose HasFaculty is false that
                // ended with all-zero counters and no faculties.
                foreach (var faculty in Enumerable.Reverse(
                    organizationScientist.Where(e => !e.HasFaculty)))
                {
                    var scientistsResultCount = faculty.ScientistCount + faculty.ScientistWithContract + faculty.ScientistProfessorCount +
                        faculty.ScientistDocentCount + faculty.ScientistChiefAssistantCount + faculty.ScientistAssistantCount + faculty.ScientistWithoutTitleCount +
                        faculty.ScientistWithoutContract + faculty.DoctorCount + faculty.DoctorOfScienceCount + faculty.PublicationCount;

                    if (scientistsResultCount == 0 && !faculty.Faculties.Any())
                    {
                        organizationScientist.Remove(faculty);
                    }
                }

                // Показване на данни по факултет "Без факултет" за организация, която иимаа факултети.
                var facultyWithout = new ScientistAcademicTitleDto();

                // facultyWithout is rebuilt for each organization that has faculties, so sums
                // never carry over from one organization to the next.
                foreach (var organization in organizationScientist)
                {
                    if (organization.Faculties.Count > 0)
                    {
                        facultyWithout = new ScientistAcademicTitleDto();

                        // Данни по остлналите факултети
                        foreach (var faculty in organization.Faculties)
                        {
                            // Запълване данни от факутелите в организацията.
                            facultyWithout.ScientistCount += faculty.ScientistCount;
                            facultyWithout.ScientistWithContract += faculty.ScientistWithContract;
                            facultyWithout.ScientistWithoutContract += faculty.ScientistWithoutContract;
                            facultyWithout.ScientistWithoutTitleCount += faculty.ScientistWithoutTitleCount;
                            facultyWithout.ScientistProfessorCount += faculty.ScientistProfessorCount;
                            facultyWithout.ScientistDocentCount += faculty.ScientistDocentCount;
                            facultyWithout.ScientistAssistantCount += faculty.ScientistAssistantCount;
                            facultyWithout.ScientistChiefAssistantCount += faculty.ScientistChiefAssistantCount;

                            facultyWithout.PublicationCount += faculty.PublicationCount;
                            facultyWithout.DoctorCount += faculty.DoctorCount;
                            facultyWithout.DoctorOfScienceCount += faculty.DoctorOfScienceCount;
                        }

                        // Данни по организацията "Без факултет"
                        var facultyData = new ScientistFacultyAcademicTitleDto();
                        // This row holds the organization's own counters, meaning scientists who
                        // have no faculty attached.
                        facultyData.OrganizationName = "Без факултет";

                        facultyData.ScientistCount = organization.ScientistCount;
                        facultyData.ScientistWithContract = organization.ScientistWithContract;
                        facultyData.ScientistWithoutContract = organization.ScientistWithoutContract;
                        facultyData.ScientistWithoutTitleCount = organization.ScientistWithoutTitleCount;
                        facultyData.ScientistProfessorCount = organization.ScientistProfessorCount;
                        facultyData.ScientistDocentCount = organization.ScientistDocentCount;
                        facultyData.ScientistAssistantCount = organization.ScientistAssistantCount;
                        facultyData.ScientistChiefAssistantCount = organization.ScientistChiefAssistantCount;

                        facultyData.PublicationCount = organization.PublicationCount;
                        facultyData.DoctorCount = organization.DoctorCount;
                        facultyData.DoctorOfScienceCount = organization.DoctorOfScienceCount;

                        // It goes in at index 0, after the faculty sums are taken, so it shows
                        // first and is not counted twice.
                        organization.Faculties.Insert(0, facultyData);

                        // Данни по организацията родител (таблицата по факултети)
                        organization.ScientistCount = facultyWithout.ScientistCount + facultyData.ScientistCount;
                        organization.ScientistWithContract = facultyWithout.ScientistWithContract + facultyData.ScientistWithContract;
                        organization.ScientistWithoutContract = facultyWithout.ScientistWithoutContract + facultyData.ScientistWithoutContract;
                        organization.ScientistWithoutTitleCount = facultyWithout.ScientistWithoutTitleCount + facultyData.ScientistWithoutTitleCount;
                        organization.ScientistProfessorCount = facultyWithout.ScientistProfessorCount + facultyData.ScientistProfessorCount;
                        organization.ScientistDocentCount = facultyWithout.ScientistDocentCount + facultyData.ScientistDocentCount;
                        organization.ScientistAssistantCount = facultyWithout.ScientistAssistantCount + facultyData.ScientistAssistantCount;
                        organization.ScientistChiefAssistantCount = facultyWithout.ScientistChiefAssistantCount + facultyData.ScientistChiefAssistantCount;

                        organization.PublicationCount = facultyWithout.PublicationCount + facultyData.PublicationCount;
                        organization.DoctorCount = facultyWithout.DoctorCount + facultyData.DoctorCount;
                        organization.DoctorOfScienceCount = facultyWithout.DoctorOfScienceCount + facultyData.DoctorOfScienceCount;
                    }
                }

                // The list now holds only organizations that were not folded into a parent, still
                // ordered by name.
                return organizationScientist;
            }
        }
    }
}
