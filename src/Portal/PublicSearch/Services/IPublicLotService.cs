/*
 * Declares the public search contract over committed records of each module. Most queries take a
 * module-specific filter DTO plus an optional hasOnlyTotalCount flag, defaulting to false, and
 * return a tuple of commit results with a nullable total count. Scientist search is the exception:
 * it is asynchronous and returns a SearchResultDto of records typed from the RasDtos namespace.
 * Indicator reports take no filter.
 */
namespace LanriZa.Portal.PublicSearch.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using LanriZa.CompetitionModule.Dtos;
    using LanriZa.CompetitionModule.Models;
    using LanriZa.ComplexModule.Dtos;
    using LanriZa.ComplexModule.Models;
    using LanriZa.FinancedOrganizationModule.Dtos;
    using LanriZa.FinancedOrganizationModule.Models;
    using LanriZa.FinancedPersonModule.Dtos;
    using LanriZa.FinancedPersonModule.Models;
    using LanriZa.FinancingOrganizationModule.Dtos;
    using LanriZa.FinancingOrganizationModule.Models;
    using LanriZa.IndicatorsModule.Models;
    using LanriZa.OrganizationModule;
    using LanriZa.OrganizationModule.Dtos;
    using LanriZa.Portal.PublicSearch.RasDtos;
    using LanriZa.ProgramModule.Dtos;
    using LanriZa.ProgramModule.Models;
    using LanriZa.ProjectModule.Dtos;
    using LanriZa.ProjectModule.Models;
    using LanriZa.PurposeModule.Dtos;
    using LanriZa.PurposeModule.Models;
    using LanriZa.ResultModule.Dtos;
    using LanriZa.ResultModule.Models;
    using LanriZa.ScientistModule.Dtos;

    public interface IPublicLotService
    {
        /// <summary>
        /// Takes a lot id and a System.Type naming the commit class, and returns an int; callers
        /// choose the commit class at run time rather than through a generic parameter.
        /// </summary>
        int GetActualCommit(int lotId, Type commitType);

        (IEnumerable<OrganizationCommit> results, int? totalCount) GetOrganizations(OrganizationFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<FinancingOrganizationCommit> results, int? totalCount) GetFinancingOrganizations(FinancingOrganizationFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<FinancedOrganizationCommit> results, int? totalCount) GetFinancedOrganizations(FinancedOrganizationFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<FinancedPersonCommit> results, int? totalCount) GetFinancedPeople(FinancedPersonFilterDto filter, bool hasOnlyTotalCount = false);

        /// <summary>
        /// Unlike its siblings this returns a Task and wraps results in SearchResultDto, so callers
        /// must await it, and it offers no total-count-only flag.
        /// </summary>
        Task<SearchResultDto<ScientistCommitFromRasDto>> GetScientists(ScientistFilterDto filter);

        (IEnumerable<ProjectCommit> results, int? totalCount) GetProjects(ProjectFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<ProgramCommit> results, int? totalCount) GetPrograms(ProgramFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<CompetitionCommit> results, int? totalCount) GetCompetitions(CompetitionFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<PurposeCommit> results, int? totalCount) GetPurposes(PurposeFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<ResultCommit> results, int? totalCount) GetResults(ResultFilterDto filter, bool hasOnlyTotalCount = false);

        (IEnumerable<ComplexCommit> results, int? totalCount) GetComplexes(ComplexFilterDto filter, bool hasOnlyTotalCount = false);

        /// <summary>
        /// Takes no filter, paging or count argument and yields a bare sequence of reports.
        /// </summary>
        IEnumerable<IndicatorReport> GetIndicators();
    }
}
