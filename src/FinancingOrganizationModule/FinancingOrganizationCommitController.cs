/*
 * Web API controller over financing organization commits, offering a single commit read, a flag
 * update, a filtered paged list and a short reason listing for case links. Permission checks go
 * through PermissionVerificator before results are returned. The single read and the filtered list
 * also record an ActionWorkflow entry through ActionWorkflowService. For public users, the list
 * and the case-link query are narrowed to the lot ids that LotUserService reports as authorized.
 */
namespace LanriZa.FinancingOrganizationModule
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Web.Http;

    using AbInfrastructure.EntityData.Linq;

    using Dapper;

    using Models;

    using LanriZa.ActionWorkflows.Models;
    using LanriZa.ActionWorkflows.Services;
    using LanriZa.FinancingOrganizationModule.Dtos;
    using LanriZa.FinancingOrganizationModule.Models.Parts;
    using LanriZa.Infrastructure.OAuth;
    using LanriZa.Infrastructure.Permissions;
    using LanriZa.Portal.Models;
    using AbInfrastructure.Register;

    [Authorize]
    [RoutePrefix("api/FinancingOrganizationCommit")]
    public class FinancingOrganizationCommitController : ApiController
    {
        /// <summary>
        /// Set taken from the same RisDbContext in the constructor, so its queries and changes
        /// share that context's tracking and SaveChanges.
        /// </summary>
        private readonly DbSet<FinancingOrganizationCommit> commitRepository;

        private readonly RisDbContext context;

        private readonly PermissionVerificator permissionVerificator;

        private readonly EmsDbContext emsContext;
        private readonly UserContext userContext;

        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public FinancingOrganizationCommitController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            EmsDbContext emsContext,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.commitRepository = context.Set<FinancingOrganizationCommit>();
            this.emsContext = emsContext;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit or more than one has this id. Lot is included because
            // its Number goes into the audit note below.
            var commit = this.context.FinancingOrganizationCommits.Include(e => e.Lot)
                .Include(e => e.FinancingOrganizationBasicPart.Entity).Single(e => e.Id == id);

            // The commit must be loaded first, because the permission is checked against its LotId
            // rather than against the commit id.
            this.permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(FinancingOrganizationLot));

            var actionWorkflow = new ActionWorkflow()
            {
                FinancingOrganizationLotId = commit.LotId,
                Note = $"FinancingOrganizationCommit:GetById: Преглед на финансираща организация с номер {commit.Lot.Number}"
            };

            // The audit entry is written on every successful read, before the commit is returned.
            this.actionWorkflowService.Create(actionWorkflow);

            return this.Ok(commit);
        }

        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            var commit =this.context.FinancingOrganizationCommits.Single(e => e.Id == commitId);
            // The flag is set on the tracked entity here, but it is only persisted by SaveChanges
            // after VerifyInternalUser returns.
            commit.GroupModificationNotForCommit = flag;
            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");
            this.context.SaveChanges();
        }
        
        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(FinancingOrganizationFilterDto financingOrganizationFilter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var actionWorkflow = new ActionWorkflow
            {
                Note = $"FinancingOrganizationCommit:GetFiltered: Преглед на финансиращи организации"
            };

            this.actionWorkflowService.Create(actionWorkflow);

            // The predicate is built from the incoming filter DTO, and public users get extra
            // conditions appended to it below.
            Expression<Func<FinancingOrganizationCommit, bool>> filter =
               financingOrganizationFilter.GetPredicate();

            if (this.userContext.IsPublicUser)
            {
                // Public users see only commits whose lot is among their authorized lot ids,
                // joined onto the filter with And.
                var ids = this.lotUserService.GetAuthorizedLotIds(typeof(FinancingOrganizationLot));

                filter = filter.And(e => ids.Contains(e.LotId));
            }

            // Program and competition commit ids are turned into financing organization lot ids
            // through each commit's basic part entity.
            var programLotIds = this.context.ProgramCommits.Where(e => financingOrganizationFilter.ProgramCommitIds.Contains(e.Id))
                .Select(e => e.ProgramBasicPart.Entity.FinancingOrganizationLotId).ToArray();

            var competitionLotIds = this.context.CompetitionCommits.Where(e => financingOrganizationFilter.CompetitionCommitIds.Contains(e.Id))
                .Select(e => e.CompetitionBasicPart.Entity.FinancingOrganizationLotId).ToArray();

            // If both id lists are non-empty, the lot ids are intersected, so program lots {1,2}
            // and competition lots {2,3} give {2}. If only one list is non-empty, its lot ids are
            // used. If neither is, the filter's own FinancingOrganizationLotIds is kept.
            financingOrganizationFilter.FinancingOrganizationLotIds = financingOrganizationFilter.CompetitionCommitIds.Count > 0 && financingOrganizationFilter.ProgramCommitIds.Count > 0
                ? programLotIds.Intersect(competitionLotIds).ToList()
                : financingOrganizationFilter.ProgramCommitIds.Count > 0
                    ? programLotIds
                    : financingOrganizationFilter.CompetitionCommitIds.Count > 0
                        ? competitionLotIds
                        : financingOrganizationFilter.FinancingOrganizationLotIds;

            // Only commits in the LastApproved, Added, Edited, NotApproved or Draft states are
            // listed. Commits in any other state are excluded before the filter is applied.
            var fullList = this.commitRepository.Where(e => e.State == CommitState.LastApproved ||
                                                            e.State == CommitState.Added ||
                                                            e.State == CommitState.Edited ||
                                                            e.State == CommitState.NotApproved ||
                                                            e.State == CommitState.Draft)
                .Where(filter).Include(e => e.FinancingOrganizationBasicPart.Entity).Include(e => e.Lot);

            // The total is counted over the whole filtered set before paging, so the client can
            // show the full count alongside one page.
            var count = fullList.Count();
            // Ordering by descending Id puts the newest commits first and gives Skip and Take a
            // fixed order. AsNoTracking keeps the page out of the context's change tracker.
            var list = fullList.OrderByDescending(e => e.Id).Skip(financingOrganizationFilter.Offset)
                .Take(financingOrganizationFilter.Limit).AsNoTracking();

            return this.Ok(new
                               {
                                   count = count,
                                   list = list.ToList()
                               });
        }

        [Route("CaseLinkData")]
        [HttpPost]
        public IHttpActionResult GetCaseLinkData(ICollection<int> ids)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // Only the requested commit ids are matched. Any id with no commit is simply absent
            // from the result.
            var query = this.commitRepository.Where(e => ids.Contains(e.Id));

            if (this.userContext.IsPublicUser)
            {
                var lotIds = this.lotUserService.GetAuthorizedLotIds(typeof(FinancingOrganizationLot));

                query = query.Where(e => lotIds.Contains(e.LotId));
            }

            // The projection returns only the reason text, with a fixed prefix. The query stays
            // deferred and runs when the response is serialized.
            var data = query
                .Select(e => new { Details = "Причина за заявлението: " + e.Reason });

            return this.Ok(data);
        }
    }
}
