/*
 * Serves the basic part of a project commit over HTTP and narrows the generic single-part
 * controller. Saving needs a linked organization lot and edit rights on it, and erasing is
 * refused. Cancelling a modification either clears a rejected approval or points the part back at
 * the entity of the lot's ActualWithModification commit and logs an action workflow entry. Each
 * path that returns a part first fills its OrganizationCommit through GetCustomLogic, using the
 * shared context.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.Services;

namespace LanriZa.ProjectModule
{
    [RoutePrefix("api/ProjectCommit/ProjectBasic")]
    public class ProjectBasicController :
        AuthorizedSinglePartController<ProjectLot, ProjectCommit, ProjectBasicPart, ProjectBasic>
    {
        /// <summary>
        /// Kept here as well as passed to the base, so PutEntity can check rights against an
        /// organization lot rather than the project part.
        /// </summary>
        private readonly PermissionVerificator permissionVerificator;

        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public ProjectBasicController(RisDbContext context, PermissionVerificator permissionVerificator,
            DomainValidator validator, ActionWorkflowService actionWorkflowService) 
            : base(context, permissionVerificator, actionWorkflowService)
        {
            this.permissionVerificator = permissionVerificator;
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        public override IHttpActionResult PutEntity(int partId, ProjectBasic entity)
        {
            // The project must stay linked to an organization. With a lot id, the caller needs
            // registerRnd#edit on that OrganizationLot; without one, the validator reports
            // Project_CannotRemoveOrganization. Both checks run before the base save.
            if (entity.OrganizationLotId.HasValue)
            {
                permissionVerificator.Verify("registerRnd#edit", entity.OrganizationLotId.Value, typeof(OrganizationLot));
            }
            else
            {
                validator.ThrowErrorMessage(SystemErrorCode.Project_CannotRemoveOrganization);
            }

            return base.PutEntity(partId, entity);
        }

        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);

            VerifyGroupModificationAuthor(id);

            // Single throws when the part is neither Modified nor ApprovementRejected, so only
            // those two states can be cancelled.
            var part = new ProjectBasicPart()
                              .GetAggregateRootIncludes(context)
                              .Single(e => e.Id == id && (e.State == PartState.Modified ||
                                                          e.State == PartState.ApprovementRejected));

            // A rejected approval replaced no data, so only the state goes back to ActualCommited.
            if (part.State == PartState.ApprovementRejected)
            {
                part.State = PartState.ActualCommited;
                context.SaveChanges();
                GetCustomLogic(part.Entity);
                return Ok(part);
            }

            // The commit is looked up by the part's own Id, and its LotId then picks the lot's
            // ActualWithModification commit. SingleOrDefault throws if the lot has more than one
            // such commit.
            var currentCommit = context.Set<ProjectCommit>().Single(e => e.Id == part.Id);

            var previousCommit = context.Set<ProjectCommit>().SingleOrDefault(e => e.LotId == currentCommit.LotId && e.State == CommitState.ActualWithModification);

            if (previousCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            var previousActualProject = new ProjectBasicPart()
                                               .GetAggregateRootIncludes(context)
                                               .SingleOrDefault(e => e.Id == previousCommit.Id);

            if (previousActualProject == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeDeleted);
            }

            // The modified entity is removed before the part is repointed at the previous entity,
            // and SaveChanges below stores the restored state and link.
            EntityService.RemoveComplexEntity(part.Entity, context, false);

            part.State = PartState.ActualCommited;
            part.Entity = previousActualProject.Entity;
            part.EntityId = previousActualProject.EntityId;

            context.SaveChanges();
            GetCustomLogic(part.Entity);

            // The note records the cancelled id and the lot id, which ties the log entry to the
            // project lot.
            var workFlow = new ActionWorkflow()
            {
                ProjectLotId = currentCommit.LotId,
                Note = $"ProjectCommit:ProjectBasic:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {currentCommit.LotId}"
            };
            actionWorkflowService.Create(workFlow);
            return Ok(part);
        }

        public override IHttpActionResult Erase(int id)
        {
            // The permission and author checks run first, and only then does the validator report
            // Part_CannotBeErased, so this override erases nothing itself.
            VerifyPermissionByPartId("registerRnd#edit", id);

            VerifyGroupModificationAuthor(id);
            validator.ThrowErrorMessage(SystemErrorCode.Part_CannotBeErased);
            return Ok();
        }

        /// <summary>
        /// A null OrganizationLotId leaves OrganizationCommit as it was.
        /// </summary>
        protected override void GetCustomLogic(ProjectBasic entity)
        {
            if (entity.OrganizationLotId.HasValue)
            {
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>
                    (entity.OrganizationLotId, true, context);
            }
        }
    }
}
