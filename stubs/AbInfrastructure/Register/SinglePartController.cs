// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// Web API base of a single part (a section a commit has at most once). A single part's key
    /// is its commit's key, so every {id} here is a commit id. Derived controllers give the route
    /// prefix; the routes below are inherited.
    /// </summary>
    public abstract class SinglePartController<TCommit, TPart, TEntity> : ApiController
        where TCommit : Commit, IEntityIncludes<TCommit>, new()
        where TPart : SinglePart<TEntity>, IEntityIncludes<TPart>, new()
        where TEntity : Entity, new()
    {
        protected readonly IDbContext context;

        protected SinglePartController(IDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The commit's part with its entity, or null when the commit has none.
        /// </summary>
        [HttpGet, Route("{id:int}")]
        public virtual IHttpActionResult Get(int id)
        {
            var part = Load(id);
            if (part?.Entity != null)
                GetCustomLogic(part.Entity);
            return Ok(part);
        }

        /// <summary>
        /// Adds the part, holding the given entity, to a commit that has none.
        /// </summary>
        [HttpPost, Route("{id:int}")]
        public virtual IHttpActionResult Post(int id, TEntity entity)
        {
            context.Set<TCommit>().Single(c => c.Id == id);
            if (context.Set<TPart>().Any(p => p.Id == id))
                throw new InvalidOperationException($"Commit {id} already has a {typeof(TPart).Name}.");

            PartAccess.PrepareNew(entity);
            var part = new TPart
            {
                Id = id,
                Entity = entity,
                State = PartState.Modified
            };
            context.Set<TPart>().Add(part);
            context.SaveChanges();

            var result = Load(id);
            GetCustomLogic(result.Entity);
            return Ok(result);
        }

        /// <summary>
        /// Writes the given values onto the part's entity. Only a part being modified can be
        /// changed; an unchanged part shares its entity with the previous version.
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
            GetCustomLogic(result.Entity);
            return Ok(result);
        }

        /// <summary>
        /// Starts changing an unchanged part: it gets its own copy of the entity and becomes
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
            GetCustomLogic(result.Entity);
            return Ok(result);
        }

        /// <summary>
        /// Undoes the part's change in its commit: an erased part is unchanged again; a modified
        /// part goes back to the entity of the commit the modification was opened from, and a
        /// part that commit did not have is removed.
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
                GetCustomLogic(part.Entity);
                return Ok(part);
            }

            var commit = context.Set<TCommit>().Single(c => c.Id == id);
            var source = RegisterQueries.SourceCommit(context.Set<TCommit>(), commit);
            var previous = source == null
                ? null
                : new TPart().GetAggregateRootIncludes(context)
                    .SingleOrDefault(p => p.Id == source.Id && p.State != PartState.Deleted);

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

            GetCustomLogic(part.Entity);
            return Ok(part);
        }

        /// <summary>
        /// Marks an unchanged part erased in its commit; entering the commit removes the section.
        /// </summary>
        [HttpPost, Route("{id:int}/Erase")]
        public virtual IHttpActionResult Erase(int id)
        {
            var part = new TPart().GetAggregateRootIncludes(context).Single(p => p.Id == id);
            if (part.State != PartState.Unchanged)
                throw new InvalidOperationException($"{typeof(TPart).Name} {id} is not unchanged.");

            part.State = PartState.Deleted;
            context.SaveChanges();

            GetCustomLogic(part.Entity);
            return Ok(part);
        }

        /// <summary>
        /// The versions of the part across the lot of commit id in which it was changed or erased,
        /// newest first, each with its commit.
        /// </summary>
        [HttpGet, Route("{id:int}/History")]
        public virtual IHttpActionResult GetHistory(int id)
        {
            var lotId = context.Set<TCommit>().Single(c => c.Id == id).LotId;
            var commits = context.Set<TCommit>().Where(c => c.LotId == lotId).ToList();
            var commitIds = context.Set<TCommit>().Where(c => c.LotId == lotId).Select(c => c.Id);
            var parts = new TPart().GetAggregateRootIncludes(context)
                .Where(p => commitIds.Contains(p.Id) && (p.State == PartState.Modified || p.State == PartState.Deleted))
                .ToList();

            var history = parts
                .Join(commits, p => p.Id, c => c.Id, (p, c) => new HistoryPartResult<TCommit, TPart, TEntity> { commit = c, part = p })
                .OrderByDescending(h => h.commit.Number)
                .ToList();
            foreach (var item in history)
                GetCustomLogic(item.part.Entity);

            return Ok(history);
        }

        /// <summary>
        /// Fills the data an entity carries only in responses (looked up, not stored). Entities
        /// without such data are returned as stored.
        /// </summary>
        protected virtual void GetCustomLogic(TEntity entity)
        {
        }

        private TPart Load(int id)
        {
            return new TPart().GetAggregateRootIncludes(context).SingleOrDefault(p => p.Id == id);
        }
    }
}
