// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Web API base of a part collection (a repeatable section of a commit). {commitId} is a
    /// commit id, {partId} and {id} are part ids. Derived controllers give the route prefix; the
    /// routes below are inherited.
    /// </summary>
    public abstract class PartController<TCommit, TPart, TEntity> : ApiController
        where TCommit : Commit, IEntityIncludes<TCommit>, new()
        where TPart : Part<TEntity>, IEntityIncludes<TPart>, new()
        where TEntity : Entity, new()
    {
        protected readonly IDbContext context;

        protected PartController(IDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The commit's entries with their entities, erased ones included.
        /// </summary>
        [HttpGet, Route("{commitId:int}")]
        public virtual IHttpActionResult Get(int commitId)
        {
            var parts = new TPart().GetAggregateRootIncludes(context)
                .Where(p => p.CommitId == commitId)
                .OrderBy(p => p.Id)
                .ToList();
            foreach (var part in parts)
                GetCustomLogic(part);
            return Ok(parts);
        }

        /// <summary>
        /// Adds a new entry holding the given entity to the commit. The entry is its own first
        /// version (InitialPartId is its Id).
        /// </summary>
        [HttpPost, Route("{commitId:int}")]
        public virtual IHttpActionResult Post(int commitId, TEntity entity)
        {
            context.Set<TCommit>().Single(c => c.Id == commitId);

            PartAccess.PrepareNew(entity);
            var part = new TPart
            {
                CommitId = commitId,
                Entity = entity,
                State = PartState.Modified
            };
            context.Set<TPart>().Add(part);
            context.SaveChanges();

            part.InitialPartId = part.Id;
            context.SaveChanges();

            var result = Load(part.Id);
            GetCustomLogic(result);
            return Ok(result);
        }

        /// <summary>
        /// Writes the given values onto the entry's entity. Only an entry being modified can be
        /// changed; an unchanged entry shares its entity with the previous version.
        /// </summary>
        [HttpPut, Route("{partId:int}")]
        public virtual IHttpActionResult PutEntity(int partId, TEntity entity)
        {
            var part = new TPart().GetAggregateRootIncludes(context).Single(p => p.Id == partId);
            if (part.State == PartState.Unchanged || part.State == PartState.Deleted)
                throw new InvalidOperationException($"{typeof(TPart).Name} {partId} is not being modified.");

            EntityService.UpdateEntity(part.Entity, entity, context);
            context.SaveChanges();

            var result = Load(partId);
            GetCustomLogic(result);
            return Ok(result);
        }

        /// <summary>
        /// Starts changing an unchanged entry: it gets its own copy of the entity and becomes
        /// Modified.
        /// </summary>
        [HttpPost, Route("{id:int}/StartModification")]
        public virtual IHttpActionResult StartModification(int id)
        {
            var part = new TPart().GetAggregateRootIncludes(context).Single(p => p.Id == id);
            if (part.State != PartState.Unchanged)
                throw new InvalidOperationException($"{typeof(TPart).Name} {id} is not unchanged.");

            PartAccess.LoadChildren(part.Entity, context);
            var copy = (TEntity)EntityService.Clone(part.Entity);
            context.Set<TEntity>().Add(copy);
            part.Entity = copy;
            part.State = PartState.Modified;
            context.SaveChanges();

            var result = Load(id);
            GetCustomLogic(result);
            return Ok(result);
        }

        /// <summary>
        /// Undoes the entry's change in its commit: an erased entry is unchanged again; a modified
        /// entry goes back to its version in the commit the modification was opened from, and an
        /// entry added in this commit is removed.
        /// </summary>
        [HttpPost, Route("{id:int}/CancelModification")]
        public virtual IHttpActionResult CancelModification(int id)
        {
            var part = new TPart().GetAggregateRootIncludes(context).Single(p => p.Id == id);
            if (part.State == PartState.Unchanged)
                throw new InvalidOperationException($"{typeof(TPart).Name} {id} has no change to cancel.");

            if (part.State == PartState.Deleted)
            {
                part.State = PartState.Unchanged;
                context.SaveChanges();
                GetCustomLogic(part);
                return Ok(part);
            }

            var commit = context.Set<TCommit>().Single(c => c.Id == part.CommitId);
            var source = RegisterQueries.SourceCommit(context.Set<TCommit>(), commit);
            var initialPartId = part.InitialPartId ?? part.Id;
            var previous = source == null
                ? null
                : new TPart().GetAggregateRootIncludes(context)
                    .FirstOrDefault(p => p.CommitId == source.Id && p.State != PartState.Deleted
                                         && (p.InitialPartId == initialPartId || p.Id == initialPartId));

            var ownEntity = part.Entity;
            var ownEntityId = part.EntityId;
            if (previous == null)
            {
                context.Set<TPart>().Remove(part);
                if (!context.Set<TPart>().Any(p => p.EntityId == ownEntityId && p.Id != id))
                    EntityService.RemoveComplexEntity(ownEntity, context);
                context.SaveChanges();
                return Ok();
            }

            if (previous.EntityId != ownEntityId)
            {
                part.Entity = previous.Entity;
                part.EntityId = previous.EntityId;
                if (!context.Set<TPart>().Any(p => p.EntityId == ownEntityId && p.Id != id))
                    EntityService.RemoveComplexEntity(ownEntity, context);
            }
            part.State = PartState.Unchanged;
            context.SaveChanges();

            GetCustomLogic(part);
            return Ok(part);
        }

        /// <summary>
        /// Marks an unchanged entry erased in its commit; entering the commit removes the entry.
        /// </summary>
        [HttpPost, Route("{id:int}/Erase")]
        public virtual IHttpActionResult Erase(int id)
        {
            var part = new TPart().GetAggregateRootIncludes(context).Single(p => p.Id == id);
            if (part.State != PartState.Unchanged)
                throw new InvalidOperationException($"{typeof(TPart).Name} {id} is not unchanged.");

            part.State = PartState.Deleted;
            context.SaveChanges();

            GetCustomLogic(part);
            return Ok(part);
        }

        /// <summary>
        /// The versions of the entry across its lot in which it was changed or erased, newest
        /// first, each with its commit.
        /// </summary>
        [HttpGet, Route("{id:int}/History")]
        public virtual IHttpActionResult GetHistory(int id)
        {
            var part = context.Set<TPart>().Single(p => p.Id == id);
            var initialPartId = part.InitialPartId ?? part.Id;
            var lotId = context.Set<TCommit>().Single(c => c.Id == part.CommitId).LotId;
            var commits = context.Set<TCommit>().Where(c => c.LotId == lotId).ToList();
            var commitIds = context.Set<TCommit>().Where(c => c.LotId == lotId).Select(c => c.Id);
            var versions = new TPart().GetAggregateRootIncludes(context)
                .Where(p => commitIds.Contains(p.CommitId)
                            && (p.InitialPartId == initialPartId || p.Id == initialPartId)
                            && (p.State == PartState.Modified || p.State == PartState.Deleted))
                .ToList();

            var history = versions
                .Join(commits, p => p.CommitId, c => c.Id, (p, c) => new HistoryPartResult<TCommit, TPart, TEntity> { commit = c, part = p })
                .OrderByDescending(h => h.commit.Number)
                .ToList();
            foreach (var item in history)
                GetCustomLogic(item.part);

            return Ok(history);
        }

        /// <summary>
        /// Fills the data an entity carries only in responses (looked up, not stored). Entities
        /// without such data are returned as stored.
        /// </summary>
        protected virtual void GetCustomLogic(TEntity entity)
        {
        }

        /// <summary>
        /// Fills the response-only data of an entry; by default that of its entity.
        /// </summary>
        protected virtual void GetCustomLogic(TPart part)
        {
            if (part?.Entity != null)
                GetCustomLogic(part.Entity);
        }

        private TPart Load(int id)
        {
            return new TPart().GetAggregateRootIncludes(context).Single(p => p.Id == id);
        }
    }
}
