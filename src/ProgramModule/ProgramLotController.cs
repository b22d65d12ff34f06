/*
 * Manages the lifecycle of a program lot: listing its commit history, creating it under a
 * financing organization, deleting it, and starting, finishing, cancelling, erasing and
 * revert-erasing modifications. Most actions first verify "registerRnd#edit" or "registerRnd#read"
 * against the lot. They then delegate to LotService or ProgramLotService and persist through the
 * shared RisDbContext. Multi-step writes run inside context.BeginTransaction, and Commit is
 * reached only after the work succeeds. Commit users are read from the separate EmsDbContext. A
 * commit that belongs to a group modification cannot be finished through this controller's
 * FinishModification.
 */
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.ProgramModule;
using LanriZa.Nomenclatures;
using LanriZa.ProgramModule.Models;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace LanriZa.ProgramModule
{
    [RoutePrefix("api/ProgramLot")]
    [Authorize]
    public class ProgramLotController : ApiController
    {
        private readonly RisDbContext context;
        private readonly EmsDbContext emsContext;
        private readonly LotService<ProgramLot, ProgramCommit> lotService;
        private readonly Infrastructure.OAuth.UserContext userContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ProgramLotService programService;
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public ProgramLotController(
            RisDbContext context,
            EmsDbContext emsContext,
            LotService<ProgramLot, ProgramCommit> lotService,
            Infrastructure.OAuth.UserContext userContext,
            PermissionVerificator permissionVerificator,
            ProgramLotService programService,
            DomainValidator validator,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.emsContext = emsContext;
            this.lotService = lotService;
            this.userContext = userContext;
            this.permissionVerificator = permissionVerificator;
            this.programService = programService;
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        [HttpGet]
        [Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            permissionVerificator.Verify("registerRnd#read", id, typeof(ProgramLot));
            // Sorting by "Number == null" descending puts unnumbered commits first, because true
            // sorts above false. The rest follow by descending number, so numbers null, 3, 1, 2
            // come back as null, 3, 2, 1.
            var commits = context.ProgramCommits
                .Where(e => e.LotId == id)
                .Include(e => e.ProgramBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .OrderByDescending(e => e.Number == null)
                .ThenByDescending(e => e.Number)
                .AsNoTracking()
                .ToList();

            // Users live in a different context and cannot be joined in the query above, so each
            // commit costs one lookup. CommitUser stays null when no user matches.
            foreach (var item in commits)
            {
                item.CommitUser = emsContext.Users
                     .SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return Ok(commits);
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult Post(ProgramBasic model, int? groupModificationId = null)
        {
            // If ThrowErrorMessage returned here, the .Value below would throw
            // InvalidOperationException.
            if (!model.FinancingOrganizationLotId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Organization_CannotCreateLotWithoutOrganization);
            }

            // The new program lot does not exist yet, so permission is checked on the parent
            // financing organization lot.
            permissionVerificator.Verify("registerRnd#edit", model.FinancingOrganizationLotId.Value, typeof(FinancingOrganizationLot));

            // Public users may create a program only as part of a group modification.
            if (userContext.IsPublicUser && !groupModificationId.HasValue)
            {
                validator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
            }

            // The commit, lot, part and basic data are saved together. Commit runs only after
            // SaveChanges succeeds.
            using (var ts = context.BeginTransaction())
            {
                var commit = lotService.Create(userContext.UserId);
                commit.GroupModificationId = groupModificationId;
                // The part, its entity and the ProgramBasic model all take the commit's Id as
                // their key, which links them one-to-one with the new commit.
                var lotPart = new ProgramBasicPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.Modifying
                };

                var lot = context.ProgramLots.Single(e => e.Id == commit.LotId);
                // The new lot is attached to its financing organization through ParentLotId.
                lot.ParentLotId = model.FinancingOrganizationLotId;
                model.Id = commit.Id;
                context.ProgramBasicParts.Add(lotPart);
                context.ProgramBasics.Add(model);
                context.SaveChanges();
                ts.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("EraseModification")]
        public IHttpActionResult EraseModification(ProgramCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ProgramLot));
            // Single requires exactly one Modified commit for the lot and throws on none or
            // several. Its parts seed the new commit.
            var program = new ProgramCommit().GetAggregateRootIncludes(context)
                    .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Modified);
            var commit = lotService.EraseModification(commitDto.LotId);

            // The basic and purpose parts are single parts, while priorities are a collection, so
            // they go through PartService instead of SinglePartService.
            commit.ProgramBasicPart = SinglePartService.StartModification<ProgramBasicPart, ProgramBasic>(program.ProgramBasicPart);
            commit.ProgramPurposePart = SinglePartService.StartModification<ProgramPurposePart, ProgramPurpose>(program.ProgramPurposePart);
            commit.ProgramPriorityParts = PartService.StartModification<ProgramPriorityPart, ProgramPriority>(program.ProgramPriorityParts);
            // The reason and date come from the request, but the commit user is always the caller,
            // never a value from the DTO.
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;
            context.ProgramCommits.Add(commit);
            context.SaveChanges();

            return Ok(commit);
        }

        [HttpPost]
        [Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(ProgramCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(ProgramLot));

            // The service builds the commit, and it is added here as a new ProgramCommit.
            var commit = programService.RevertEraseModification(commitDto.LotId);
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;
            context.ProgramCommits.Add(commit);
            context.SaveChanges();
            return Ok(commit);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ProgramLot));
            using (var ts = context.BeginTransaction())
            {
                // The lot's workflow entries are removed before the lot itself, in the same
                // transaction, so neither deletion persists without the other.
                actionWorkflowService.DeleteByLotId<ProgramLot>(id);
                lotService.Delete(id);
                context.SaveChanges();
                ts.Commit();
            }

        }

        [HttpPost]
        [Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ProgramLot));

            using (var ts = context.BeginTransaction())
            {
                // ProgramLotService does all the work, and this action only commits the
                // transaction around it.
                var commit = programService.StartModification(id);
                ts.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ProgramLot));

            using (var ts = context.BeginTransaction())
            {
                // An erase reuses the normal modification start. It then marks the new commit as
                // Erase and ties it to the group before saving.
                var commit = programService.StartModification(id);
                commit.GroupModificationId = groupModificationId;
                commit.State = CommitState.Erase;
                context.SaveChanges();
                ts.Commit();
                return Ok(commit);
            }
        }

        /// <summary>
        /// groupModificationId is not in the route, so Web API binds it from the query string, and
        /// it is required because it is a non-nullable int.
        /// </summary>
        [HttpPost]
        [Route("{id:int}/StartModificationRevertErase")]
        public IHttpActionResult StartModificationRevertErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ProgramLot));
            using (var ts = context.BeginTransaction())
            {
                var commit = programService.RevertEraseModification(id, true, userContext.UserId);
                commit.State = CommitState.RevertErase;
                commit.GroupModificationId = groupModificationId;
                context.ProgramCommits.Add(commit);
                context.SaveChanges();
                ts.Commit();
                return Ok(commit);
            }
        }

        [HttpPost]
        [Route("FinishModification")]
        public IHttpActionResult FinishModification(ProgramCommit commitDto)
        {
            // Only internal-user status is checked here, not a permission on the specific lot.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Exactly one open commit (Modifying, InitialDraft or Erase) must exist for the lot,
            // or Single throws. Despite its name, lot holds that commit.
            var lot = context.ProgramCommits.Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.Modifying || e.State == CommitState.InitialDraft || e.State == CommitState.Erase));
            if (lot.GroupModificationId.HasValue)
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);

            using (var ts = context.BeginTransaction())
            {
                // The reason fields are copied after the service finishes the commit and are saved
                // in the same transaction.
                var commit = lotService.FinishModification(commitDto);
                commit.Reason = commitDto.Reason;
                commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
                context.SaveChanges();
                ts.Commit();
                return Ok(commit);
            }

        }

        [HttpPost]
        [Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(ProgramLot));
            using (var ts = context.BeginTransaction())
            {
                // All cancel logic lives in ProgramLotService, and this action wraps it in a
                // transaction and returns the resulting commit.
                var commit = programService.CancelModification(id);
                ts.Commit();
                return Ok(commit);
            }
        }
    }
}
