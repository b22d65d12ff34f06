/*
 * Web API controller for organization commits, all backed by one RisDbContext. It reads a single
 * commit with its lot, application case link and basic part, toggles a group-modification flag on
 * a commit, lists actual commits with filtering and paging, and returns the ids of every part of a
 * commit found by lot number. The read actions check a "registerRnd#read" permission through
 * PermissionVerificator and record an ActionWorkflow entry through ActionWorkflowService.
 * Documents behind application case links come from DocService, not from the database query.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Ems.Models;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.OrganizationModule.Dtos;
using LanriZa.OrganizationModule.Models;
using LanriZa.Portal.Models;
using LanriZa.ProjectModule.Models;
using AbInfrastructure.Register;

namespace LanriZa.OrganizationModule
{
    [Authorize]
    [RoutePrefix("api/OrganizationCommit")]
    public class OrganizationCommitController : ApiController
    {
        /// <summary>
        /// Taken from the same context in the constructor, so queries through it and through
        /// context.OrganizationCommits share one change tracker.
        /// </summary>
        private readonly DbSet<OrganizationCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly DocService docService;
        private readonly EmsDbContext emsContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationCommitController(
            RisDbContext context,
            DocService docService,
            EmsDbContext emsContext,
            PermissionVerificator permissionVerificator,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService
        )
        {
            this.context = context;
            commitRepository = context.Set<OrganizationCommit>();
            this.docService = docService;
            this.emsContext = emsContext;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id, so an unknown id ends in an exception, not
            // a not-found result. The Include of Lot is needed because the workflow note below
            // reads commit.Lot.Number.
            var commit = context.OrganizationCommits
                .Include(e => e.Lot)
                .Include(e => e.ApplicationCaseLink)
                .Include(e => e.OrganizationBasicPart.Entity)
                .Single(e => e.Id == id);
            // The permission is checked against the commit's own lot, so the commit must be loaded
            // first; the workflow entry is created only after Verify returns.
            permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(OrganizationLot));
            var workflow = new ActionWorkflow {OrganizationLotId = commit.LotId, Note = $"OrganizationCommit:GetById: Преглед на организация с номер {commit.Lot.Number}"};
            actionWorkflowService.Create(workflow);

            // For public users, a commit that belongs to a group modification hides its part
            // actions once that group modification is no longer in Draft. Internal users and
            // commits without a group modification keep HidePartActions as loaded.
            if (commit.GroupModificationId.HasValue && userContext.IsPublicUser)
            {
                var groupModification = context.GroupModifications.Single(e => e.Id == commit.GroupModificationId.Value);
                commit.HidePartActions = groupModification.State != GroupModificationState.Draft;
            }

            if (commit.ApplicationCaseLinkId.HasValue)
            {
                // Doc is not loaded by the query above; it is fetched by DocId through DocService
                // and attached before the commit is serialized.
                commit.ApplicationCaseLink.Doc = docService.Get(commit.ApplicationCaseLink.DocId);
            }

            return Ok(commit);
        }

        /// <summary>
        /// Writes the flag from the query string into GroupModificationNotForCommit and returns no
        /// body.
        /// </summary>
        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // Single throws when commitId is unknown.
            var commit = context.OrganizationCommits.Single(e => e.Id == commitId);
            commit.GroupModificationNotForCommit = flag;

            // SaveChanges comes after this check, so the changed flag is persisted only once
            // VerifyInternalUser returns.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            context.SaveChanges();
        }

        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(OrganizationFilterDto organizationFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var workflow = new ActionWorkflow {Note = "OrganizationCommit:GetFiltered: Преглед на организации"};
            actionWorkflowService.Create(workflow);

            // Starts as an always-true predicate, so internal users see commits of every lot. For
            // public users it is narrowed to the lot ids from GetAuthorizedLotIds.
            var publicUserPredicate = PredicateBuilder.True<OrganizationCommit>();
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));
                publicUserPredicate = publicUserPredicate.And(e => ids.Contains(e.LotId));
            }

            // Turns the requested project commit ids into organization lot ids through each
            // project's basic part. Any OrganizationLotIds sent by the client are overwritten
            // before GetPredicate is built.
            organizationFilter.OrganizationLotIds = context.ProjectCommits
                .Where(e => organizationFilter.ProjectCommitIds.Contains(e.Id))
                .Select(e => e.ProjectBasicPart.Entity.OrganizationLotId)
                .ToArray();

            // Only these five actual-family states are listed, so commits in any other state never
            // appear in the result.
            var filteredData = commitRepository
                .Where(e =>
                    e.State == CommitState.ActualStable
                    || e.State == CommitState.ActualEdit
                    || e.State == CommitState.ActualDraft
                    || e.State == CommitState.InTransferActual
                    || e.State == CommitState.InArchiveActual)
                .Where(organizationFilter.GetPredicate())
                .Where(publicUserPredicate);

            // Both are inner joins: the lot is joined by LotId, and the basic part by the commit's
            // Id. A commit with no basic part row whose Id equals its own is dropped from both the
            // count and the page.
            var filteredQuery = filteredData
                .Join(
                    context.OrganizationLots,
                    commit => commit.LotId,
                    lot => lot.Id,
                    (commit, lot) => new {commit, lot}
                )
                .Join(
                    context.OrganizationBasicParts,
                    e => e.commit.Id,
                    organization => organization.Id,
                    (h, organization) => new {
                        Lot = h.lot,
                        Commit = h.commit,
                        Organization = organization.Entity
                    }
                );

            // Counted before Skip and Take, so total_count is the full filtered size. Example:
            // with 45 matches, Offset 20 and Limit 10, total_count is 45 and data holds rows 21 to
            // 30 ordered by organization name.
            var count = filteredQuery.Count();

            var projected = filteredQuery
                .OrderBy(e => e.Commit.OrganizationBasicPart.Entity.Name)
                .Skip(organizationFilter.Offset)
                .Take(organizationFilter.Limit)
                .ToList();
            var result = new
            {
                total_count = count,
                data = projected
            };

            return Ok(result);
        }

        [Route("GetIdsByNumber/{number:int}")]
        public IHttpActionResult GetIdsByNumber(int number)
        {
            // Only the three Actual states match here; unlike the filtered list, InTransferActual
            // and InArchiveActual are left out. Single throws if the lot number has no such commit
            // or more than one. The int? casts let a missing single part come back with a null Id
            // instead of failing the projection.
            var projected = context.OrganizationCommits.Include(e => e.Lot) // получавам комита и неговият лот
                .Where(e => e.Lot.Number == number && (e.State == CommitState.ActualStable ||
                                                       e.State == CommitState.ActualEdit ||
                                                       e.State == CommitState.ActualDraft))
                .Select(
                    e => new
                    {
                        Name = e.OrganizationBasicPart.Entity.Name,
                        Number = number,
                        LotId = e.LotId,
                        CommitId = e.Id,
                        OrganizationBasic = new
                        {
                            Id = (int?) e.OrganizationBasicPart.Entity.Id,
                        },
                        OrganizationCorrespondence = new
                        {
                            Id = (int?) e.OrganizationCorrespondencePart.Entity.Id
                        },
                        OrganizationOther = new
                        {
                            Id = (int?) e.OrganizationOtherPart.Entity.Id
                        },
                        OrganizationFinancingInformation = new
                        {
                            Id = (int?) e.OrganizationFinancingInformationPart.Entity.Id
                        },
                        OrganizationManager = e.OrganizationManagerParts.Select(
                            s => new
                            {
                                Id = (int?) s.Entity.Id,
                                PartId = (int?) s.Id,
                                s.Entity.Name
                            }),
                        OrganizationAdditional = new
                        {
                            Id = (int?) e.OrganizationAdditionalPart.Entity.Id
                        },
                        OrganizationEquipment = e.EquipmentParts.Select(
                            s => new
                            {
                                Id = (int?) s.Entity.Id,
                                PartId = (int?) s.Id,
                                s.Entity.Name
                            }),
                        OrganizationProgramInterest = e.OrganizationProgramInterestParts.Select(
                            s => new
                            {
                                Id = (int?) s.Entity.Id,
                                PartId = (int?) s.Id,
                                s.Entity.ProgramLotId,
                                PriorityInitialPartId = s.Entity.ProgramPriorityInitialPartId
                            })
                    }
                )
                .Single();

            // LotId comes from the projection, so this check runs after the query. The workflow
            // note records the lot number the caller asked for.
            permissionVerificator.Verify("registerRnd#read", projected.LotId, typeof(OrganizationLot));
            var workflow = new ActionWorkflow {OrganizationLotId = projected.LotId, Note = $"OrganizationCommit:GetIdsByNumber: Извеждане на Id-тата на всички обстоятелства към партидата с номер {projected.Number}"};
            actionWorkflowService.Create(workflow);

            return Ok(projected);
        }
    }
}
