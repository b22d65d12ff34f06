/*
 * Wraps the base single-part register endpoints with permission checks and an audit note for each
 * change. Every action first loads the commit with the given id to find its lot, then verifies the
 * caller against that lot. Changing actions also require a public caller to be the author of a
 * group modification that is still in Draft state. They then store an ActionWorkflow note and only
 * after that run the base implementation. The name of the lot class picks the ActionWorkflow
 * property that receives the lot id.
 */
using System;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.Infrastructure.RegisterServices
{
    /// <summary>
    /// TLot is used only as a type: it tells the lot check which kind of lot to test, and its name
    /// selects the ActionWorkflow property.
    /// </summary>
    public abstract class AuthorizedSinglePartController<TLot, TCommit, TPart, TEntity>: SinglePartController<TCommit, TPart, TEntity>
        where TLot : Lot, new()
        where TCommit : Commit, IEntityIncludes<TCommit>, new()
        where TPart : SinglePart<TEntity>, IEntityIncludes<TPart>, new()
        where TEntity : Entity, new()
    {
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;

        public AuthorizedSinglePartController(IDbContext context,
			PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context)
        {
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Reading needs only Read and no group modification check, and it writes no audit note.
        /// </summary>
        public override IHttpActionResult Get(int id)
        {
            VerifyPermissionByPartId(Permission.Read, id);
            return base.Get(id);
        }

        /// <summary>
        /// Both checks run before the note is created, so a rejected request leaves no
        /// ActionWorkflow behind; the id is treated as a commit id for the checks and for the lot
        /// lookup.
        /// </summary>
        public override IHttpActionResult Post(int id, TEntity entity)
        {
            VerifyPermissionByPartId(Permission.Edit, id);
            VerifyGroupModificationAuthor(id);
			// Single throws when no commit has this id, which stops the request before anything is
			// written.
			var entityToCreateActionWorkflowFor = context.Set<TCommit>().Single(e => e.Id == id);
			var actionWorkflowToCreate = new ActionWorkflow(){Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:PostEntity: Създаване на обстоятелство с commitId/partId - {id}, към партида с lotId - {entityToCreateActionWorkflowFor.LotId}" };
			// The lot class name plus "Id" must name a settable property of ActionWorkflow,
			// otherwise GetProperty yields null; for example, with TLot as OrganizationLot the
			// commit's LotId goes into OrganizationLotId.
			actionWorkflowToCreate.GetType().GetProperty($"{typeof(TLot).Name}Id").SetValue(actionWorkflowToCreate, entityToCreateActionWorkflowFor.LotId);
			actionWorkflowService.Create(actionWorkflowToCreate);

			return base.Post(id, entity);
        }

        /// <summary>
        /// Follows the same check, note and base-call sequence as Post, with a PutEntity note.
        /// </summary>
        public override IHttpActionResult PutEntity(int partId, TEntity entity)
        {
            VerifyPermissionByPartId(Permission.Edit, partId);
            VerifyGroupModificationAuthor(partId);
			var entityToCreateActionWorkflowFor = context.Set<TCommit>().Single(e => e.Id == partId);
			var actionWorkflowToCreate = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:PutEntity: Редактиране на обстоятелство с commitId/partId - {partId}, към партида с lotId - {entityToCreateActionWorkflowFor.LotId}" };
			actionWorkflowToCreate.GetType().GetProperty($"{typeof(TLot).Name}Id").SetValue(actionWorkflowToCreate, entityToCreateActionWorkflowFor.LotId);
			actionWorkflowService.Create(actionWorkflowToCreate);
            
			return base.PutEntity(partId, entity);
        }

        /// <summary>
        /// Starting a modification is treated as an edit and needs the same checks and audit note.
        /// </summary>
        public override IHttpActionResult StartModification(int id)
        {
            VerifyPermissionByPartId(Permission.Edit, id);
            VerifyGroupModificationAuthor(id);
			var entityToCreateActionWorkflowFor = context.Set<TCommit>().Single(e => e.Id == id);
			var actionWorkflowToCreate = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:StartModification: Стартирана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {entityToCreateActionWorkflowFor.LotId}" };
			actionWorkflowToCreate.GetType().GetProperty($"{typeof(TLot).Name}Id").SetValue(actionWorkflowToCreate, entityToCreateActionWorkflowFor.LotId);
			actionWorkflowService.Create(actionWorkflowToCreate);
            
			return base.StartModification(id);
        }

        /// <summary>
        /// Cancelling also needs Edit and group modification authorship before the note is written.
        /// </summary>
        public override IHttpActionResult CancelModification(int id)
        {
            VerifyPermissionByPartId(Permission.Edit, id);
            VerifyGroupModificationAuthor(id);
			var entityToCreateActionWorkflowFor = context.Set<TCommit>().Single(e => e.Id == id);
			var actionWorkflowToCreate = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:CancelModification: Отказана промяна на обстоятелство с commitId/partId - {id}, към партида с lotId - {entityToCreateActionWorkflowFor.LotId}" };
			actionWorkflowToCreate.GetType().GetProperty($"{typeof(TLot).Name}Id").SetValue(actionWorkflowToCreate, entityToCreateActionWorkflowFor.LotId);
			actionWorkflowService.Create(actionWorkflowToCreate);
            
			return base.CancelModification(id);
        }

        public override IHttpActionResult Erase(int id)
        {
            VerifyPermissionByPartId(Permission.Edit, id);
            VerifyGroupModificationAuthor(id);
			var entityToCreateActionWorkflowFor = context.Set<TCommit>().Single(e => e.Id == id);
			var actionWorkflowToCreate = new ActionWorkflow() { Note = $"{typeof(TCommit).Name}:{typeof(TEntity).Name}:Erase: Заличено обстоятелство с commitId/partId - {id}, към партида с lotId - {entityToCreateActionWorkflowFor.LotId}" };
			actionWorkflowToCreate.GetType().GetProperty($"{typeof(TLot).Name}Id").SetValue(actionWorkflowToCreate, entityToCreateActionWorkflowFor.LotId);
			actionWorkflowService.Create(actionWorkflowToCreate);
            return base.Erase(id);
        }

        /// <summary>
        /// History is read-only, so, like Get, it checks only Read.
        /// </summary>
        public override IHttpActionResult GetHistory(int id)
        {
            VerifyPermissionByPartId(Permission.Read, id);
            return base.GetHistory(id);
        }

        /// <summary>
        /// Public users are tested for permission on this commit's lot of type TLot, and internal
        /// users for the named permission string.
        /// </summary>
        protected void VerifyPermissionByPartId(string permission, int partId)
        {
			var entityToVerifyPermissionFor = context.Set<TCommit>().Single(e => e.Id == partId);
			permissionVerificator.Verify(permission, entityToVerifyPermissionFor.LotId, typeof(TLot));
        }

		protected void VerifyGroupModificationAuthor(int commitId)
		{
			// The commit class name is used directly as the table name in the author query, so
			// TCommit must be named like its table; internal users skip this check.
			permissionVerificator.VerifySinglePartGroupModificationAuthor(commitId, typeof(TCommit).Name);
		}
    }
}
