/*
 * A Web API controller that serves purpose commits and lets one flag on a commit be changed. Each
 * action loads commits from the Entity Framework context and checks read or edit permission.
 * Per-lot actions verify access against the commit's lot. List actions call VerifyIfInternalUser,
 * and public users are then limited to the lot ids that lotUserService returns. Most read actions
 * write an ActionWorkflow audit entry through actionWorkflowService before returning.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Portal.Models;
using LanriZa.PurposeModule.Dtos;
using LanriZa.PurposeModule.Models;

namespace LanriZa.PurposeModule
{
    [RoutePrefix("api/PurposeCommit")]
    [Authorize]
    public class PurposeCommitController : ApiController
    {
        /// <summary>
        /// Typed DbSet taken from the context in the constructor. GetActualFiltered and
        /// GetCaseLinkData query through it, while the other actions use context.PurposeCommits.
        /// </summary>
        private readonly System.Data.Entity.DbSet<PurposeCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;


        public PurposeCommitController(RisDbContext context, PermissionVerificator permissionVerificator, UserContext userContext,
            LotUserService lotUserService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<PurposeCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }


        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id, so an unknown id ends in an exception
            // rather than a not-found result. Lot and PurposeBasicPart are included for the
            // response and the audit note.
            var commit = context.PurposeCommits
                .Include(t => t.Lot)
                .Include(e => e.PurposeBasicPart)
                .Single(e => e.Id == id);

            // The permission check must follow the load, because the lot id is only known from the
            // commit.
            this.permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(PurposeLot));

            // Applies only to public users viewing a commit tied to a group modification:
            // HidePartActions becomes true once that modification is in any state other than
            // Draft. Otherwise the loaded value is returned unchanged.
            if (commit.GroupModificationId.HasValue && userContext.IsPublicUser)
            {
                var modification = context.GroupModifications.Single(e => e.Id == commit.GroupModificationId.Value);
                commit.HidePartActions = modification.State != GroupModificationState.Draft;
            }
            // The audit entry is linked to the commit's lot, and its note carries the basic part's
            // EntityId.
            var purposeCommitGetById = new ActionWorkflow()
            {
                PurposeLotId = commit.LotId,
                Note = $"PurposeCommit:GetById: Преглед на цел с номер {commit.PurposeBasicPart.EntityId}"
            };
            actionWorkflowService.Create(purposeCommitGetById);
            return Ok(commit);
        }


        /// <summary>
        /// Although this is an HTTP GET, it changes data; commitId comes from the route and flag
        /// from the query string. If VerifyInternalUser throws, the flag has been set in memory but
        /// SaveChanges is never reached, so nothing is stored.
        /// </summary>
        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            var commit = context.PurposeCommits.Single(e => e.Id == commitId);
            commit.GroupModificationNotForCommit = flag;
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            context.SaveChanges();
        }


        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(PurposeFilterDto purposeFilter)
        {
            // Public users get no permission check here; they are restricted to their authorized
            // lots below.
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // The DTO supplies the base predicate, and the public-user restriction is AND-ed onto
            // it.
            var predicate = purposeFilter.GetPredicate();

            if (userContext.IsPublicUser)
            {
                var lotIds = lotUserService.GetAuthorizedLotIds(typeof(PurposeLot));
                predicate = predicate.And(e=>lotIds.Contains(e.LotId));
            }

            // Only commits in these five states are listed; any other state, such as Draft, is
            // excluded.
            var queryFind = commitRepository
                .Where(e => e.State == CommitState.Approved ||
                            e.State == CommitState.VersionApproved ||
                            e.State == CommitState.Revoked ||
                            e.State == CommitState.Modification ||
                            e.State == CommitState.Expired)
                .Where(predicate)
                .Include(e=>e.PurposeBasicPart.Entity)
                .Include(e => e.Lot);

            // The count runs on the full filtered query before paging, so it is the total number
            // of matches. For example, with 45 matches, Offset 20 and Limit 10, FilteredCount is
            // 45 and Commits holds 10 rows.
            var filteredCount = queryFind.Count();

            // Entity Framework needs an ordering before Skip; descending Id lists the highest ids
            // first and keeps pages stable.
            var filtered = queryFind
                .OrderByDescending(e => e.Id)
                .Skip(purposeFilter.Offset)
                .Take(purposeFilter.Limit)
                .AsNoTracking();
            // No PurposeLotId is set, because the result can span many lots.
            var actionWorkflow = new ActionWorkflow
            {
                Note = "PurposeCommit:GetActualFiltered: Преглед на цели"
            };
            actionWorkflowService.Create(actionWorkflow);
            return Ok(new
            {
                FilteredCount = filteredCount,
                Commits = filtered.ToList(),
            });
        }

        [Route("CaseLinkData")]
        [HttpPost]
        public IHttpActionResult GetCaseLinkData(ICollection<int> ids)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // The Contains call becomes an SQL IN list, so an empty collection returns no rows.
            var commitsQuery = commitRepository
                .Where(e => ids.Contains(e.Id));

            if (userContext.IsPublicUser)
            {
                var lotIds = lotUserService.GetAuthorizedLotIds(typeof(PurposeLot));
                commitsQuery = commitsQuery.Where(e => lotIds.Contains(e.LotId));
            }

            // Only a Details string built from Reason is exposed. No audit entry is written, and
            // the query runs when the response is serialized.
            var purposeCommits = commitsQuery
                .Select(e => new
                {
                    Details = "Причина за заявлението: " + e.Reason
                });
            return Ok(purposeCommits);
        }

        [Route("GetIdsByNumber/{number:int}")]
        public IHttpActionResult GetIdsByNumber(int number)
        {
            // Exactly one commit with this lot number must be in Approved, VersionApproved or
            // Modification state, or Single throws. The int? casts let a missing part give a null
            // Id.
            var data = context.PurposeCommits
                .Include(e => e.Lot)
                .Include(e => e.PurposeBasicPart.Entity)
                .Where(e => e.Lot.Number == number && (e.State == CommitState.Approved || e.State == CommitState.VersionApproved || e.State == CommitState.Modification))
                .Select(e => new
                {
                    Name = e.PurposeBasicPart.Entity.Name,
                    Number = number,
                    LotId = e.LotId,
                    CommitId = e.Id,
                    PurposeBasic = new { Id = (int?)e.PurposeBasicPart.Entity.Id },
                    PurposeFinancingInformation = new { Id = (int?)e.PurposeFinancingInformationPart.Entity.Id }
                })
                .Single();

            // Access is checked only after the query, because the lot id comes from its result.
            this.permissionVerificator.Verify("registerRnd#read", data.LotId, typeof(PurposeLot));

            var purposeCommitGetIdsByNumber = new ActionWorkflow()
            {
                PurposeLotId = data.LotId,
                Note = $"PurposeCommit:GetIdsByNumber: Извеждане на Id-тата на всички цели към партидата с номер {data.Number}"
            };
            actionWorkflowService.Create(purposeCommitGetIdsByNumber);
            return Ok(data);
        }
    }
}
