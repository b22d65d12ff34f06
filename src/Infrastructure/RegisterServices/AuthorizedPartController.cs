/*
 * Wraps the generic part endpoints of PartController with permission checks and action-workflow
 * logging. Each override finds the owning commit, and from it the lot id, then asks
 * PermissionVerificator to check a read or edit permission against that lot and the TLot type
 * before calling the base method. Changing endpoints also check modification authorship and record
 * an ActionWorkflow. Its note names the commit and entity types, the action and the ids involved.
 * Its lot reference is set by reflection on a property named after TLot plus Id.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;
using System.Linq;
using System.Web.Http;

namespace LanriZa.Infrastructure.RegisterServices
{
    /// <summary>
    /// TLot is used only as a type. Its name picks the workflow property to fill, and it is passed
    /// to the permission checks. The lot id itself always comes from TCommit.LotId.
    /// </summary>
    public abstract class AuthorizedPartController<TLot, TCommit, TPart, TEntity> : PartController<TCommit, TPart, TEntity>
            where TLot : Lot, new()
            where TCommit : Commit, IEntityIncludes<TCommit>, new()
            where TPart : Part<TEntity>, IEntityIncludes<TPart>, new()
            where TEntity : Entity, new()
    {
        protected readonly PermissionVerificator permissionVerificator;
        protected readonly ActionWorkflowService actionWorkflowService;

        public AuthorizedPartController(IDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context)
        {
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
        }

        public override IHttpActionResult Get(int commitId)
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);

            return base.Get(commitId);
        }

        public override IHttpActionResult Post(int commitId, TEntity entity)
        {
            VerifyPermissionByCommit("registerRnd#edit", commitId);
            // Post checks authorship by commit id, since the request carries no part id. The other
            // edit actions check by part id through VerifyGroupModificationAuthor.
            permissionVerificator.VerifySinglePartGroupModificationAuthor(commitId, typeof(TCommit).Name);

            var result = base.Post(commitId, entity);

            // The commit is read after the base Post so its LotId can go into the workflow entry.
            // Single throws if the id matches no commit or more than one.
            var commit = context.Set<TCommit>().Single(e => e.Id == commitId);
            var actionWorkflow = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:PostEntity: Създаване на обстоятелство с commitId - {commitId}, entityId - {entity.Id} към партида с lotId - {commit.LotId}" };
            // ActionWorkflow must have a property named after TLot's type name plus Id. For a TLot
            // named X, the property XId receives commit.LotId. If no such property exists,
            // GetProperty returns null and SetValue throws.
            actionWorkflow.GetType().GetProperty(($"{typeof(TLot).Name}Id")).SetValue(actionWorkflow, commit.LotId, null);
            actionWorkflowService.Create(actionWorkflow); 

            return result;
        }

        public override IHttpActionResult PutEntity(int partId, TEntity entity)
        {
            VerifyPermissionByPartId("registerRnd#edit", partId);
            VerifyGroupModificationAuthor(partId);

            // The commit id is read before the base update runs. It comes only from a part whose
            // State is 3 and whose entity id equals the posted entity's id. Any other case makes
            // Single throw before this override changes anything.
            var commitId = context.Set<TPart>().Single(s => s.Id == partId && s.Entity.Id == entity.Id && (int)s.State == 3).CommitId;

            var result = base.PutEntity(partId, entity);
            var commit = context.Set<TCommit>().Single(e => e.Id == commitId);
            var actionWorkflow = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:PutEntity: Редактиране на обстоятелство с commitId - {commitId}, entityId - {entity.Id}, към партида с lotId - {commit.LotId}" };
            actionWorkflow.GetType().GetProperty(($"{typeof(TLot).Name}Id")).SetValue(actionWorkflow, commit.LotId, null);
            actionWorkflowService.Create(actionWorkflow); 

            return result;
        }

        public override IHttpActionResult StartModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            // Only a part with State 4 matches. Here the workflow entry is created before
            // base.StartModification runs, while Post and PutEntity log after their base call.
            var commitId = context.Set<TPart>().Single(e => e.Id == id && (int)e.State == 4).CommitId;
            var commit = context.Set<TCommit>().Single(e => e.Id == commitId);
            var actionWorkflow = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:StartModification: Стартирана промяна на обстоятелство с commitId - {commitId}, partId - {id}, към партида с lotId - {commit.LotId}" };
            actionWorkflow.GetType().GetProperty(($"{typeof(TLot).Name}Id")).SetValue(actionWorkflow, commit.LotId, null);
            actionWorkflowService.Create(actionWorkflow);

            return base.StartModification(id);
        }

        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            // Cancelling accepts a part whose State is either 3 or 6, a wider match than the other
            // edit actions.
            var commitId = context.Set<TPart>().Single(e => e.Id == id && ((int)e.State == 3 || (int)e.State == 6)).CommitId;
            var commit = context.Set<TCommit>().Single(e => e.Id == commitId);
            var actionWorkflow = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:CancelModification: Отказана промяна на обстоятелство с commitId - {commitId}, partId - {id}, към партида с lotId - {commit.LotId}" };
            actionWorkflow.GetType().GetProperty(($"{typeof(TLot).Name}Id")).SetValue(actionWorkflow, commit.LotId, null);
            actionWorkflowService.Create(actionWorkflow);

            return base.CancelModification(id);
        }

        public override IHttpActionResult Erase(int id)
        {
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            // Erase uses the same State 4 match as StartModification and likewise logs before
            // calling the base method.
            var commitId = context.Set<TPart>().Single(e => e.Id == id && (int)e.State == 4).CommitId;
            var commit = context.Set<TCommit>().Single(e => e.Id == commitId);
            var actionWorkflow = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:Erase: Заличено обстоятелство с commitId - {commitId}, partId - {id}, към партида с lotId - {commit.LotId}" };
            actionWorkflow.GetType().GetProperty(($"{typeof(TLot).Name}Id")).SetValue(actionWorkflow, commit.LotId, null);
            actionWorkflowService.Create(actionWorkflow); 

            return base.Erase(id);
        }

        public override IHttpActionResult GetHistory(int id)
        {
            // Reading history needs only the read permission, found through the part's commit.
            VerifyPermissionByPartId("registerRnd#read", id);

            return base.GetHistory(id);
        }

        /// <summary>
        /// Finds the lot through the commit and checks the permission for that lot id and TLot. It
        /// is used by the endpoints that receive a commit id.
        /// </summary>
        protected void VerifyPermissionByCommit(string permission, int commitId)
        {
            var commit = context.Set<TCommit>().Single(e => e.Id == commitId);
            permissionVerificator.Verify(permission, commit.LotId, typeof(TLot));
        }

        /// <summary>
        /// Two lookups, part then commit, turn a part id into a lot id. Single throws if either row
        /// is missing or duplicated.
        /// </summary>
        protected void VerifyPermissionByPartId(string permission, int partId)
        {
            var part = context.Set<TPart>().Single(e => e.Id == partId);
            var commit = context.Set<TCommit>().Single(e => e.Id == part.CommitId);
            permissionVerificator.Verify(permission, commit.LotId, typeof(TLot));
        }

        /// <summary>
        /// Shared by every edit action that takes a part id. Post uses the single-part check by
        /// commit id instead.
        /// </summary>
        protected void VerifyGroupModificationAuthor(int partId)
        {
            permissionVerificator.VerifyPartGroupModificationAuthor(partId, typeof(TCommit).Name, typeof(TPart).Name);
        }
    }
}
