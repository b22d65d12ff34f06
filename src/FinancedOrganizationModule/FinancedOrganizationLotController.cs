/*
 * Web API controller for the lifecycle of financed-organization lots: creating a lot with its
 * basic data, listing its commits, deleting it, and opening, finishing, cancelling, erasing and
 * restoring modifications. Every action starts with a "registerRnd#edit" or "registerRnd#read"
 * check, either against the lot or as an internal-user check. Lot-level work is delegated to the
 * generic LotService and to FinancedOrganizationLotService, which return the commit to adjust; the
 * controller then sets extra fields and calls SaveChanges on the shared RisDbContext, mostly
 * inside a transaction that is committed only after the save.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancedOrganizationModule.Dtos;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using LanriZa.Lots.FinancedOrganizationModule;
using LanriZa.Portal.Models;

namespace LanriZa.FinancedOrganizationModule
{
    /// <summary>
    /// контролер за работа с регистър финансирани организации
    /// </summary>
    [RoutePrefix("api/FinancedOrganizationLot")]
    [Authorize]
    public class FinancedOrganizationLotController: ApiController
    {
        private readonly RisDbContext context;

        private readonly LotService<FinancedOrganizationLot, FinancedOrganizationCommit> lotService;

        private readonly PermissionVerificator permissionVerificator;

        private readonly ActionWorkflowService actionWorkflowService;

        private readonly UserContext userContext;

        /// <summary>
        /// Holds user records; commits store only CommitUserId, and GetCommits resolves the user
        /// from here.
        /// </summary>
        private readonly EmsDbContext emsContext;

        private readonly FinancedOrganizationLotService financedOrganizationService;

        /// <summary>
        /// Used by FinishModification to refuse finishing a commit that belongs to a group
        /// modification.
        /// </summary>
        private readonly DomainValidator domainValidator;

        public FinancedOrganizationLotController(RisDbContext context,
            LotService<FinancedOrganizationLot, FinancedOrganizationCommit> lotService, 
            UserContext userContext,
            EmsDbContext emsContext,
            PermissionVerificator permissionVerificator, 
            FinancedOrganizationLotService financedOrganizationService,
            DomainValidator domainValidator,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.emsContext = emsContext;
            this.permissionVerificator = permissionVerificator;
            this.financedOrganizationService = financedOrganizationService;
            this.domainValidator = domainValidator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// достъп до данните от различните комити на дадена партида 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            this.permissionVerificator.Verify("registerRnd#read", id, typeof(FinancedOrganizationLot));
            // Commits without a Number come first, since true sorts above false in a descending
            // order, then numbered ones from highest down. Example: numbers 2, null, 3, 1 are
            // returned as null, 3, 2, 1.
            var commits = this.context.FinancedOrganizationCommits
                .Include(e => e.FinancedOrganizationBasicPart.Entity)
                .Include(e => e.CommitModificationReason)
                .Where(e => e.LotId == id)
                .OrderByDescending(e => e.Number == null)
                .ThenByDescending(e => e.Number)
                .AsNoTracking().ToList();
            // Users live in a separate EmsDbContext, so they cannot be included in the query above
            // and are looked up with one query per commit; SingleOrDefault leaves CommitUser null
            // when no user has that id.
            foreach (var item in commits)
            {
                item.CommitUser = emsContext.Users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return this.Ok(commits);
        }

        /// <summary>
        /// регистрира нова финансирана организация
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("")]
        public IHttpActionResult Post(FinancedOrganizationBasic model)
        {
            // Creating a lot uses only the internal-user edit check, since no lot exists yet to
            // verify against.
            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");
            using (var intervention = this.context.BeginTransaction())
            {
                // The new lot's id is reused as the key of both the basic part and the posted
                // basic entity, tying them one-to-one to the lot.
                var lot = this.lotService.Create(this.userContext.UserId, null);
                var basicPart = new FinancedOrganizationBasicPart()
                {
                    Id = lot.Id,
                    EntityId = lot.Id,
                    State = PartState.Modification,
                };
                model.Id = lot.Id;
                this.context.FinancedOrganizationBasicParts.Add(basicPart);
                this.context.FinancedOrganizationBasics.Add(model);
                this.context.SaveChanges();
                // Commit is called only after SaveChanges returns, so the lot, the part and the
                // basic data are written together.
                intervention.Commit();

                return this.Ok(lot);
            }
        }

        /// <summary>
        /// осъществява достъп до финасираната организация с изтриво изменение
        /// </summary>
        /// <param name="commitDto"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("EraseModification")]
        public IHttpActionResult EraseModification(FinancedOrganizationCommit commitDto)
        {

            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(FinancedOrganizationLot));
            // Loads the lot's single commit in Commit state with its aggregate parts; Single
            // throws if the lot has none or more than one.
            var previousCommit= new FinancedOrganizationCommit().GetAggregateRootIncludes(context)
                .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Commit);


            // The commit returned by LotService receives each part of the previous commit passed
            // through StartModification, so the last committed data becomes the content of the
            // erasing commit.
            var commit = lotService.EraseModification(commitDto.LotId);
            commit.FinancedOrganizationBasicPart = SinglePartService.StartModification(previousCommit.FinancedOrganizationBasicPart);
            commit.FinancedOrganizationCorrespondencePart = SinglePartService.StartModification(previousCommit.FinancedOrganizationCorrespondencePart);
            commit.FinancedOrganizationOtherPart = SinglePartService.StartModification(previousCommit.FinancedOrganizationOtherPart);
            commit.FinancedOrganizationFinancingParts =  PartService.StartModification(previousCommit.FinancedOrganizationFinancingParts);
            commit.FinancedOrganizationManagerParts = PartService.StartModification(previousCommit.FinancedOrganizationManagerParts);
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            // Reason, reason id and date come from the request, while the committing user is
            // always the current user, whatever the DTO holds.
            commit.CommitUserId = userContext.UserId;

            context.FinancedOrganizationCommits.Add(commit);
            context.SaveChanges();
            return Ok(commit);

        }

        /// <summary>
        /// отменя изтиването на изменение
        /// </summary>
        /// <param name="commitDto"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(FinancedOrganizationCommit commitDto)
        {

            this.permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(FinancedOrganizationLot));
            // Same flow as EraseModification, but the parts are taken from the lot's single commit
            // in Erased state, so the erased data becomes the content of the new commit.
            var previousCommit = new FinancedOrganizationCommit().GetAggregateRootIncludes(context)
                .Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Erased);


            var commit = lotService.RevertEraseModification(commitDto.LotId);
            commit.FinancedOrganizationBasicPart = SinglePartService.StartModification(previousCommit.FinancedOrganizationBasicPart);
            commit.FinancedOrganizationCorrespondencePart = SinglePartService.StartModification(previousCommit.FinancedOrganizationCorrespondencePart);
            commit.FinancedOrganizationOtherPart = SinglePartService.StartModification(previousCommit.FinancedOrganizationOtherPart);
            commit.FinancedOrganizationFinancingParts = PartService.StartModification(previousCommit.FinancedOrganizationFinancingParts);
            commit.FinancedOrganizationManagerParts = PartService.StartModification(previousCommit.FinancedOrganizationManagerParts);
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;

            context.FinancedOrganizationCommits.Add(commit);
            context.SaveChanges();
            return Ok(commit);

        }

        /// <summary>
        /// изтрива регистриран запис
        /// </summary>
        /// <param name="id"></param>
        [HttpDelete]
        [Route("{id:int}")]
        public void Delete(int id)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedOrganizationLot));
            using (var intervention = context.BeginTransaction())
            {
                // Audit entries for the lot are removed before the lot itself, within the same
                // transaction, so both deletions are committed together.
                this.actionWorkflowService.DeleteByLotId<FinancedOrganizationLot>(id);
                this.lotService.Delete(id);
                context.SaveChanges();
                intervention.Commit();
            }
        }

        #region Изменение

        /// <summary>
        /// стартира изменение
        /// </summary>
        /// <param name="id"></param>
        /// <param name="groupModificationId"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id, int? groupModificationId = null)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedOrganizationLot));
            using (var intervention = this.context.BeginTransaction())
            {
                var data = this.financedOrganizationService.StartModification(id);
                // The commit from the lot service keeps its own GroupModificationId unless a group
                // id is passed, in which case it is attached to that group.
                if (groupModificationId != null)
                {
                    data.GroupModificationId = groupModificationId;
                }
                this.context.SaveChanges();
                intervention.Commit();
                return this.Ok(data);
            }
        }

        /// <summary>
        /// стартира изтриване на финансирана организацията
        /// </summary>
        /// <param name="id"></param>
        /// <param name="groupModificationId"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedOrganizationLot));
            using (var intervention = this.context.BeginTransaction())
            {
                var data = this.financedOrganizationService.StartModification(id);
                // Unlike StartModification, the group id is required by the route and the commit
                // is moved straight to GroupModification state.
                data.GroupModificationId = groupModificationId;
                data.State = CommitState.GroupModification;
                this.context.SaveChanges();
                intervention.Commit();
                return this.Ok(data);
            }
        }

        /// <summary>
        /// довършва промени по финансирана организация
        /// </summary>
        /// <param name="commitDto"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("FinishModification")]
        public IHttpActionResult FinishModification(FinancedOrganizationCommit commitDto)
        {
            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Reads the lot's single open commit (Draft, CorrectRnd or GroupModification); Single
            // throws if there is none or more than one. A commit tied to a group modification
            // cannot be finished here, so ThrowErrorMessage is called with
            // Lot_CommitIsUnderGroupModification before any transaction starts.
            var groupModificationId = this.context.FinancedOrganizationCommits
                .Single(e => e.LotId == commitDto.LotId 
                             && (e.State == CommitState.Draft || e.State == CommitState.CorrectRnd || e.State == CommitState.GroupModification )).GroupModificationId;
            if (groupModificationId != null)
            {
                this.domainValidator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var intervention = this.context.BeginTransaction())
            {
                // The committing user is overwritten with the current user before the DTO reaches
                // LotService.FinishModification.
                commitDto.CommitUserId = userContext.UserId;
                var data = this.lotService.FinishModification(commitDto);
                // Reason fields are copied onto the returned commit afterwards, so they are saved
                // by the SaveChanges below.
                data.Reason = commitDto.Reason;
                data.CommitModificationReasonId = commitDto.CommitModificationReasonId;
                this.context.SaveChanges();
                intervention.Commit();
                return this.Ok(data);
            }
        }

        /// <summary>
        /// отменя стартирано изменение
        /// </summary>
        /// <param name="id"></param>
        /// <param name="groupModificationId"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id, int? groupModificationId = null)
        {
            this.permissionVerificator.Verify("registerRnd#edit", id, typeof(FinancedOrganizationLot));
            using (var intervention = this.context.BeginTransaction())
            {
                // The lot service does the cancellation; this action only saves and commits its
                // changes and returns its result.
                var data = this.financedOrganizationService.CancelModification(id);
                this.context.SaveChanges();
                intervention.Commit();
                return this.Ok(data);
            }
        }

        #endregion // Изменение
    }
}
