/*
 * Web API controllers for research organization lots and three related nomenclature lists.
 * OrganizationLotController keeps lot data in RisDbContext and reads linked documents and users
 * from EmsDbContext. Lot history is a chain of commits with their parts. A lot is created once,
 * then goes through modification cycles: start a modification, then finish (register) or cancel
 * it. Erase and revert-erase add commits that copy every part of the current registered or
 * unregistered commit. Most write actions also record an ActionWorkflow audit note that names the
 * lot. The nomenclature controllers take their behaviour from NomenclatureController, and
 * KidCodeController replaces Get with its own filtering and paging.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Linq;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.OAuth;
using LanriZa.OrganizationModule.Models;
using LanriZa.Lots.OrganizationModule.Services;
using System;
using System.Data;
using System.IO;
using Dapper;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Nomenclatures;
using LanriZa.ScientistModule;
using LanriZa.Integrations.EmsIntegration;
using Newtonsoft.Json;

namespace LanriZa.OrganizationModule
{
    /// <summary>
    /// Every action requires an authenticated caller, and routes start with api/OrganizationLot.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/OrganizationLot")]

    public class OrganizationLotController : ApiController
    {
        /// <summary>
        /// Main store for lots, commits and parts; every BeginTransaction in this controller is
        /// opened on this context.
        /// </summary>
        private readonly RisDbContext context;
        private readonly LotService<OrganizationLot, OrganizationCommit> lotService;
        private readonly LotService<ScientistLot, ScientistCommit> scientistLotService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        /// <summary>
        /// Separate store for documents, users and document-case links, which cannot be reached
        /// through Include on the main context.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly OrganizationLotService organizationLotService;
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly OrganizationLotRasService organizationLotRasService;
        public OrganizationLotController(RisDbContext context, LotService<OrganizationLot, OrganizationCommit> lotService, LotService<ScientistLot, ScientistCommit> scientistLotService, UserContext userContext, EmsDbContext emsContext, PermissionVerificator permissionVerificator, DomainValidator validator, OrganizationLotService organizationLotService, ActionWorkflowService actionWorkflowService, OrganizationLotRasService organizationLotRasService)
        {
            this.context = context;
            this.lotService = lotService;
            this.scientistLotService = scientistLotService;
            this.userContext = userContext;
            this.emsContext = emsContext;
            this.permissionVerificator = permissionVerificator;
            this.validator = validator;
            this.organizationLotService = organizationLotService;
            this.actionWorkflowService = actionWorkflowService;
            this.organizationLotRasService = organizationLotRasService;
        }

        [HttpGet, Route("{id:int}/Commits")]
        public IHttpActionResult GetCommits(int id)
        {
            // Checks read permission on this particular lot before anything is loaded.
            permissionVerificator.Verify("registerRnd#read", id, typeof(OrganizationLot));

            var query = context.OrganizationCommits
                .Where(e => e.LotId == id).Include(e => e.OrganizationBasicPart).Include(e => e.CommitModificationReason).Include(e => e.ApplicationCaseLink);
            // Commits without a Number come first because true sorts above false in descending
            // order; the rest follow by Number, highest first. For example, numbers null, 1, 3
            // come back as null, 3, 1. AsNoTracking means the Doc and User values assigned below
            // are for the response only and are never saved.
            var list = query.AsNoTracking().OrderByDescending(e => e.Number == null).ThenByDescending(e => e.Number).ToList();

            // Commits with no application case link add a null to this list.
            var ids = list.Select(e => e.ApplicationCaseLink?.DocId).Distinct().ToList();
            // Loads all linked documents in one query instead of one query per commit.
            var docs = emsContext.Docs.Where(e => ids.Contains(e.Id)).ToList();

            foreach (var item in list)
            {
                if (item.ApplicationCaseLinkId != null)
                {
                    // The document stays null if it is missing from the loaded set.
                    item.ApplicationCaseLink.Doc = docs.SingleOrDefault(e => e.Id == item.ApplicationCaseLink.DocId);
                }
            }            

            // Users are fetched in one batch in the same way, keyed by CommitUserId.
            var userIds = list.Select(e => e.CommitUserId).Distinct().ToList();
            var users = emsContext.Users.Where(e => userIds.Contains(e.Id)).ToList();
            foreach (var item in list)
            {
                // SingleOrDefault leaves User null when the committing user is not found.
                item.User = users.SingleOrDefault(e => e.Id == item.CommitUserId);
            }

            return Ok(list);
        }

        [HttpPost, Route("")]
        public IHttpActionResult Post(OrganizationBasic model, int? groupModificationId = null)
        {

            // Public users may only create a lot as part of a group modification; internal users
            // may also create one on its own.
            if(userContext.IsPublicUser && (groupModificationId == null))
            {
                validator.ThrowErrorMessage(SystemErrorCode.GroupModification_Required);
            }

            // The commit, both parts, both models and the audit note are saved in one transaction,
            // so a failure leaves none of them behind.
            using (var transaction = context.BeginTransaction())
            {
                // The new commit's Id is used as the shared key for every row created below.
                var commit = lotService.Create(userContext.UserId);
                commit.GroupModificationId = groupModificationId;
                // The part's Id and EntityId both equal the commit Id, linking the part, the model
                // and the commit by key. State Modify leaves the new data open for editing.
                var part = new OrganizationBasicPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.Modify
                };
                // Replaces any Id sent by the client, so the basic record shares the commit's key.
                model.Id = commit.Id;
                context.OrganizationBasicParts.Add(part);
                context.OrganizationBasics.Add(model);

                // An empty additional record and its part are created with the lot, so the commit
                // always has one.
                var organizationAdditionalModel = new OrganizationAdditional { Id = commit.Id };

                var organizationAdditionalPart = new OrganizationAdditionalPart
                {
                    Id = commit.Id,
                    EntityId = commit.Id,
                    State = PartState.Modify
                };
                context.OrganizationAdditionals.Add(organizationAdditionalModel);
                context.OrganizationAdditionalParts.Add(organizationAdditionalPart);

                // Saves the rows before the audit note is written and the transaction is
                // committed.
                context.SaveChanges();

                actionWorkflowService.Create(new ActionWorkflow
                {
                    UserId = userContext.UserId,
                    Note = $"OrganizationLot: Създаване на партида {commit.LotId}."
                });

                transaction.Commit();
                return Ok(commit);
            }
        }

        /// <summary>
        /// Adds a commit that marks the lot as erased, carrying over all data from the lot's
        /// registered commit.
        /// </summary>
        [HttpPost, Route("EraseModification")]
        public IHttpActionResult EraseModification(OrganizationCommit commitDto)
        {
            // Requires edit permission on this lot.
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(OrganizationLot));

            // Loads the registered commit with all its parts. Single throws unless exactly one
            // commit of the lot is in the Registered state.
            OrganizationCommit startCommit = new OrganizationCommit().GetAggregateRootIncludes(context).Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Registered);

            // The lot service produces the new commit, and the lines below copy every single and
            // list part from the registered commit into it.
            var commit = lotService.EraseModification(commitDto.LotId);

            commit.OrganizationBasicPart = startCommit.OrganizationBasicPart.StartModification<OrganizationBasicPart, OrganizationBasic>();
            commit.OrganizationFinancingInformationPart = startCommit.OrganizationFinancingInformationPart.StartModification<OrganizationFinancingInformationPart, OrganizationFinancingInformation>();
            commit.OrganizationCorrespondencePart = startCommit.OrganizationCorrespondencePart.StartModification<OrganizationCorrespondencePart, OrganizationCorrespondence>();
            commit.OrganizationOtherPart = startCommit.OrganizationOtherPart.StartModification<OrganizationOtherPart, OrganizationOther>();
            commit.OrganizationAdditionalPart = startCommit.OrganizationAdditionalPart.StartModification<OrganizationAdditionalPart, OrganizationAdditional>();
            commit.EquipmentParts = startCommit.EquipmentParts.StartModification<EquipmentPart, Equipment>();
            commit.OrganizationManagerParts = startCommit.OrganizationManagerParts.StartModification<OrganizationManagerPart, OrganizationManager>();
            commit.OrganizationSpecialityParts = startCommit.OrganizationSpecialityParts.StartModification<OrganizationSpecialityPart, OrganizationSpeciality>();
            commit.OrganizationAccreditedResearchAreaParts = startCommit.OrganizationAccreditedResearchAreaParts.StartModification<OrganizationAccreditedResearchAreaPart, OrganizationAccreditedResearchArea>();
            commit.OrganizationSupportStaffParts = startCommit.OrganizationSupportStaffParts.StartModification<OrganizationSupportStaffPart, OrganizationSupportStaff>();
            commit.OrganizationProgramInterestParts = startCommit.OrganizationProgramInterestParts.StartModification<OrganizationProgramInterestPart, OrganizationProgramInterest>();

            // Reason and case link come from the request, but the committing user always comes
            // from the logged-in user, not the request.
            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.ApplicationCaseLinkId = commitDto.ApplicationCaseLinkId;

            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;

            // Unlike Post, no explicit transaction wraps this save and the audit note that
            // follows.
            context.OrganizationCommits.Add(commit);
            context.SaveChanges();

            actionWorkflowService.Create(new ActionWorkflow
            {
                UserId = userContext.UserId,
                Note = $"OrganizationLot: Заличаване на партида {commitDto.LotId}."
            });

            return Ok(commit);
        }

        /// <summary>
        /// Mirrors EraseModification, but starts from the lot's single Unregistered commit and lets
        /// the lot service build the restoring commit.
        /// </summary>
        [HttpPost, Route("RevertEraseModification")]
        public IHttpActionResult RevertEraseModification(OrganizationCommit commitDto)
        {
            permissionVerificator.Verify("registerRnd#edit", commitDto.LotId, typeof(OrganizationLot));

            // Single throws unless exactly one commit of the lot is Unregistered.
            OrganizationCommit startCommit = new OrganizationCommit().GetAggregateRootIncludes(context).Single(e => e.LotId == commitDto.LotId && e.State == CommitState.Unregistered);

            var commit = lotService.RevertEraseModification(commitDto.LotId);

            commit.OrganizationBasicPart = startCommit.OrganizationBasicPart.StartModification<OrganizationBasicPart, OrganizationBasic>();
            commit.OrganizationFinancingInformationPart = startCommit.OrganizationFinancingInformationPart.StartModification<OrganizationFinancingInformationPart, OrganizationFinancingInformation>();
            commit.OrganizationCorrespondencePart = startCommit.OrganizationCorrespondencePart.StartModification<OrganizationCorrespondencePart, OrganizationCorrespondence>();
            commit.OrganizationOtherPart = startCommit.OrganizationOtherPart.StartModification<OrganizationOtherPart, OrganizationOther>();
            commit.OrganizationAdditionalPart = startCommit.OrganizationAdditionalPart.StartModification<OrganizationAdditionalPart, OrganizationAdditional>();
            commit.EquipmentParts = startCommit.EquipmentParts.StartModification<EquipmentPart, Equipment>();
            commit.OrganizationManagerParts = startCommit.OrganizationManagerParts.StartModification<OrganizationManagerPart, OrganizationManager>();
            commit.OrganizationSpecialityParts = startCommit.OrganizationSpecialityParts.StartModification<OrganizationSpecialityPart, OrganizationSpeciality>();
            commit.OrganizationAccreditedResearchAreaParts = startCommit.OrganizationAccreditedResearchAreaParts.StartModification<OrganizationAccreditedResearchAreaPart, OrganizationAccreditedResearchArea>();
            commit.OrganizationSupportStaffParts = startCommit.OrganizationSupportStaffParts.StartModification<OrganizationSupportStaffPart, OrganizationSupportStaff>();
            commit.OrganizationProgramInterestParts = startCommit.OrganizationProgramInterestParts.StartModification<OrganizationProgramInterestPart, OrganizationProgramInterest>();

            commit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
            commit.Reason = commitDto.Reason;
            commit.ApplicationCaseLinkId = commitDto.ApplicationCaseLinkId;

            commit.CommitDate = commitDto.CommitDate;
            commit.CommitUserId = userContext.UserId;

            context.OrganizationCommits.Add(commit);
            context.SaveChanges();

            actionWorkflowService.Create(new ActionWorkflow
            {
                UserId = userContext.UserId,
                Note = $"OrganizationLot: Възстановяване на партида {commitDto.LotId}."
            });

            return Ok(commit);
        }

        [HttpDelete, Route("{id:int}")]
        public void Delete(int id)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(OrganizationLot));

            using (var transaction = context.BeginTransaction())
            {
                // Single throws if the lot has more than one commit, so this path only deletes a
                // lot that still has exactly one commit.
                var commit = context.OrganizationCommits.Include(t => t.ApplicationCaseLink).Single(e => e.LotId == id);

                // When an application case is linked, the matching document-case link in the EMS
                // store is removed first. It is matched on both the case document id and the link
                // id.
                if (commit.ApplicationCaseLink != null){
                    var docCaseLink = emsContext.DocCaseLinks.SingleOrDefault(e => e.CaseId == commit.ApplicationCaseLink.DocId && e.RegisterEntryId == commit.ApplicationCaseLinkId);
                    if(docCaseLink!= null){
                        emsContext.DocCaseLinks.Remove(docCaseLink);
                        emsContext.SaveChanges();
                    }                    
                }

                // The lot's audit entries are deleted before the lot itself.
                actionWorkflowService.DeleteByLotId<OrganizationLot>(id);

                lotService.Delete(id);
                context.SaveChanges();

                transaction.Commit();
            }
        }

        [HttpPost, Route("{id:int}/StartModification")]
        public IHttpActionResult StartModification(int id, int? groupModificationId = null)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(OrganizationLot));

            using (var transaction = context.BeginTransaction())
            {
                // The organization service opens a modification commit for the lot.
                var commit = organizationLotService.StartModification(id);

                // An existing group modification id on the commit is kept when none is passed.
                if (groupModificationId != null)
                {
                    commit.GroupModificationId = groupModificationId;
                }

                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }

        /// <summary>
        /// Opens a modification under a group modification and marks it unregistered, so it can
        /// later be finished like any open modification.
        /// </summary>
        [HttpPost, Route("{id:int}/StartModificationErase/{groupModificationId:int}")]
        public IHttpActionResult StartModificationErase(int id, int groupModificationId)
        {
            permissionVerificator.Verify("registerRnd#edit", id, typeof(OrganizationLot));

            // The audit note is created before the transaction is opened.
            this.actionWorkflowService.Create(new ActionWorkflow
            {
                UserId = userContext.UserId,
                Note = $"OrganizationLot:StartModification: Инициране на промяна за партида {id}."
            }); 


            using (var transaction = context.BeginTransaction())
            {
                var commit = organizationLotService.StartModification(id);

                commit.GroupModificationId = groupModificationId;
                // ModifyUnregistered is one of the states FinishModification accepts when it looks
                // for an open commit.
                commit.State = CommitState.ModifyUnregistered;
 
                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }

        [HttpPost, Route("FinishModification")]
        public IHttpActionResult FinishModification(OrganizationCommit commitDto)
        {
            // Checks only that the caller is an internal user with edit permission, not a
            // permission on this lot.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Finds the lot's open commit in the New, Modify or ModifyUnregistered state. Single
            // throws if there is none or more than one.
            var commit = context.OrganizationCommits.Single(e => e.LotId == commitDto.LotId && (e.State == CommitState.New || e.State == CommitState.Modify || e.State == CommitState.ModifyUnregistered));
            // A commit that belongs to a group modification cannot be finished on its own through
            // this action.
            if (commit.GroupModificationId != null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitIsUnderGroupModification);
            }

            using (var transaction = context.BeginTransaction())
            {
                
                // Sets the committing user on the request before the service uses it.
                commitDto.CommitUserId = userContext.UserId;

                // The lot service registers the open commit and returns it. Reason and reason id
                // are then copied from the request and saved.
                var registeredCommit = lotService.FinishModification(commitDto);
                registeredCommit.Reason= commitDto.Reason;
               
                registeredCommit.CommitModificationReasonId = commitDto.CommitModificationReasonId;
                context.SaveChanges();


                // Updates institution data from the registered commit inside the same transaction,
                // passing the same context.
                organizationLotRasService.UpdateRasInstitution(registeredCommit.LotId, context);

                transaction.Commit();

                // The audit note is written after the transaction has been committed.
                actionWorkflowService.Create(new ActionWorkflow
                {
                    UserId = userContext.UserId,
                    Note = $"OrganizationLot: Вписване на промени {registeredCommit.Id} на партида {registeredCommit.LotId}."
                });

                return Ok(registeredCommit);
            }
        }

        
        [HttpPost, Route("{id:int}/CancelModification")]
        public IHttpActionResult CancelModification(int id, int? groupModificationId = null)
        {
            // Requires edit permission on the lot.
            permissionVerificator.Verify("registerRnd#edit", id, typeof(OrganizationLot));

            // The audit note is created before the transaction, as in StartModificationErase.
            this.actionWorkflowService.Create(new ActionWorkflow
            {
                UserId = userContext.UserId,
                Note = $"OrganizationLot:CancelModification: Отказване на промяна за партида с id: {id}."
            }); 

            using (var transaction = context.BeginTransaction())
            {
                // The organization service discards the open modification and returns the
                // resulting commit.
                var commit = organizationLotService.CancelModification(id);

                context.SaveChanges();
                transaction.Commit();

                return Ok(commit);
            }
        }
    }

    /// <summary>
    /// Funding type list; all endpoints come from the base nomenclature controller.
    /// </summary>
    [RoutePrefix("api/Organization/Nomenclature/FundingType")]
    public class FundingTypeController : NomenclatureController<FundingType>
    {
        public FundingTypeController(RisDbContext context, AbInfrastructure.EntityData.Nomenclature.IViewOrderService<FundingType> viewOrderService) : base(context, viewOrderService)
        {
        }
    }

    /// <summary>
    /// KID code list, with its own Get for filtering and paging.
    /// </summary>
    [RoutePrefix("api/Organization/Nomenclature/KidCode")]
    public class KidCodeController : NomenclatureController<KidCode>
    {
        public KidCodeController(RisDbContext context, AbInfrastructure.EntityData.Nomenclature.IViewOrderService<KidCode> viewOrderService) : base(context, viewOrderService)
        {
        }

        /// <summary>
        /// Of the parameters, only textFilter, limit and offset change the result.
        /// </summary>
        public override IHttpActionResult Get(string textFilter = null, int? limit = null, int? offset = null, bool getOnlyChild = false, int? organizationLotId = null, int? level = null, int? parentId = null, string alias = null, bool excludeAlias = false, NSIQualificationType? nsiQualificationType = null, int? groupModificationId = null)
        {
            // Starts from an always-true predicate so conditions can be added one after another
            // with And.
            Expression<Func<KidCode, bool>> predicate = PredicateBuilder.True<KidCode>();

            
            // A blank or whitespace-only filter adds no text condition.
            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                var filters = new List<Expression<Func<KidCode, string>>>();                
                filters.Add(e => e.Name);
                filters.Add(e => e.Code);
                // Adds a text condition over both Name and Code, built by the shared predicate
                // helper.
                predicate = predicate.AndOrStringContains(filters, textFilter);
            }            
            // Only active codes are returned, with or without a filter.
            predicate = predicate.And(e => e.IsActive);

            // Sorting by Id gives a stable order, so Skip and Take return consistent pages.
            var query = repository.OrderBy(e => e.Id).Where(predicate);

            // With limit 20 and offset 40, rows 41 to 60 are returned, and a missing offset counts
            // as 0. Without a limit, all matching rows come back and offset is not used.
            var result = limit.HasValue
                ? query.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).ToList()
                : query.ToList();


            return Ok(result);
        }
    }

    /// <summary>
    /// Management type list; all endpoints come from the base nomenclature controller.
    /// </summary>
    [RoutePrefix("api/Organization/Nomenclature/ManagementType")]
    public class ManagementTypeController : NomenclatureController<ManagementType>
    {
        public ManagementTypeController(RisDbContext context, AbInfrastructure.EntityData.Nomenclature.IViewOrderService<ManagementType> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
