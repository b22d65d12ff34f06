/*
 * Serves a generic Web API for one nomenclature entity type T, backed by an Entity Framework set
 * taken from the injected context. It lists, reads, creates, updates, deletes and reorders
 * entities. Reads go through a query that eagerly includes every path the entity reports from
 * GetIncludes, and they are paged by the filter's Offset and Limit into a SearchResultDto. Writes
 * are made on the shared context and committed with SaveChanges. When the injected view order
 * service is exactly ViewOrderService<EvaluationIndexType>, every action except SortByName first
 * records an ActionWorkflow note through actionWorkflowService.
 */
using System;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Nomenclatures.Dtos;
using System.Reflection;
using System.Data.Entity;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;
using LanriZa.EvaluationModule.Nomenclatures.Models;

namespace LanriZa.Infrastructure
{
    /// <summary>
    /// T needs a parameterless constructor because GetQueryWithAllIncludes creates a throwaway
    /// instance to read its include paths. TFilter needs one because a missing request filter is
    /// replaced with new TFilter().
    /// </summary>
    public class NomenclatureV2Controller<T, TFilter> : ApiController where T : AbInfrastructure.EntityData.Nomenclature.Nomenclature, new()
    where TFilter : INomenclatureFilter, new()
    {
        protected readonly DbSet<T> repository;
        protected readonly IDbContext context;
        protected readonly DomainValidation.DomainValidator domainValidator;
        protected readonly IViewOrderService<T> viewOrderService;
        private readonly ActionWorkflowService actionWorkflowService;
        public NomenclatureV2Controller(IDbContext context, DomainValidation.DomainValidator domainValidator,
        IViewOrderService<T> viewOrderService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.domainValidator = domainValidator;
            this.viewOrderService = viewOrderService;
            this.actionWorkflowService = actionWorkflowService;
            // The set comes from the same context that SaveChanges is called on, so adds and
            // removes made through repository are committed by those calls.
            repository = context.Set<T>();
        }

        [Route("")]
        public virtual IHttpActionResult Get([FromUri]TFilter filter)
        {
            // The check compares exact runtime types, so a class derived from
            // ViewOrderService<EvaluationIndexType> does not match. The note is created before the
            // query runs.
            if ((viewOrderService).GetType() == typeof(ViewOrderService<EvaluationIndexType>))
            {
                var actionWorkflow = new ActionWorkflow{Note = "NomenclatureV2:Get(EvaluationIndex): Преглед номенклатури -> показатели на оценки"};
                actionWorkflowService.Create(actionWorkflow);
            }
            if (filter == null)
            {
                filter = new TFilter();
            }

            var predicate = PredicateBuilder.True<T>();

            if (!string.IsNullOrWhiteSpace(filter.TextFilter))
            {
                // The match is a case-insensitive substring test after trimming both sides. For
                // example, a TextFilter of " Ab " matches the Name "xabx".
                predicate = predicate.And(e => e.Name.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
            }

            // Only true narrows the query to active items. A false or null IsActive applies no
            // restriction, so inactive items are not filtered on their own.
            if (filter.IsActive != null)
            {
                if ((bool) filter.IsActive)
                {
                    predicate = predicate.And(e => e.IsActive);
                }
            }
            
            // Ordering by ViewOrder keeps pages consistent between calls. Count runs on the
            // filtered query before Skip and Take, so TotalCount is the size of the whole filtered
            // set.
            var queryable =
                GetQueryWithAllIncludes()
                    .AsNoTracking()
                    .Where(predicate)
                    .OrderBy(e => e.ViewOrder);

            var result = new SearchResultDto<T>
            {
                TotalCount = queryable.Count(),
                Result = queryable.Skip(filter.Offset)
                    .Take(filter.Limit)
                    .ToList()
            };

            return Ok(result);
        }

        
        [HttpGet]
        [Route("{id:int}")]
        public virtual IHttpActionResult Get(int id)
        {
            if ((viewOrderService).GetType() == typeof(ViewOrderService<EvaluationIndexType>))
            {
                var actionWorkflow = new ActionWorkflow{Note = $"NomenclatureV2:Get(id)(EvaluationIndex): Преглед номенклатури -> показател на оценка с id {id}"};
                actionWorkflowService.Create(actionWorkflow);
            }
            // Single throws when no entity has this id.
            var entity =
                GetQueryWithAllIncludes()
                    .Single(e => e.Id == id);
            return Ok(entity);
        }

        [Route("")]
        public virtual IHttpActionResult Post(T entity)
        {
            if ((viewOrderService).GetType() == typeof(ViewOrderService<EvaluationIndexType>))
            {
                var actionWorkflow = new ActionWorkflow{Note = "NomenclatureV2:Post(EvaluationIndex): Преглед номенклатури -> Създаване на показател на оценки"};
                actionWorkflowService.Create(actionWorkflow);
            }
            // Reads the Entity Framework metadata for T so that its navigation properties can be
            // enumerated by name.
            var entityType = ((IObjectContextAdapter) context).ObjectContext.CreateObjectSet<T>().EntitySet.ElementType;

            var type = entity.GetType();
            

            // Each navigation property on the incoming entity is set to null, so Add inserts only
            // this row and not any related objects sent in the body. Scalar properties are kept.
            foreach (NavigationProperty property in entityType.NavigationProperties)
            {
                var enumProperty = type.GetProperty(property.Name);
                
                enumProperty.SetValue(entity, null);
            }

            repository.Add(entity);
            context.SaveChanges();

            // The entity is reloaded with its includes so the response carries related data
            // resolved from the saved values.
            var entityWithIncludes = GetQueryWithAllIncludes()
                .Single(e => e.Id == entity.Id);;

            return Ok(entityWithIncludes);
        }

        [Route("")]
        public virtual IHttpActionResult Put(T modification)
        {
            if ((viewOrderService).GetType() == typeof(ViewOrderService<EvaluationIndexType>))
            {
                var actionWorkflow = new ActionWorkflow{Note = $"NomenclatureV2:Put(EvaluationIndex): Преглед номенклатури -> Поправка на показател на оценки с id: {modification.Id}"};
                actionWorkflowService.Create(actionWorkflow);
            }
            // Single throws when no stored row has the given id. The response echoes the incoming
            // modification, not the stored entity.
            EntityService.UpdateEntity(repository.Single(e => e.Id == modification.Id), modification, context);

            context.SaveChanges();

            return Ok(modification);
        }

        [Route("{id:int}")]
        public virtual void Delete(int id)
        {
            if ((viewOrderService).GetType() == typeof(ViewOrderService<EvaluationIndexType>))
            {
                var actionWorkflow = new ActionWorkflow{Note = $"NomenclatureV2:Delete(EvaluationIndex): Преглед номенклатури -> Изтриване на показател на оценки с id: {id}"};
                actionWorkflowService.Create(actionWorkflow);
            }
            try
            {
                // A DbUpdateException raised while saving, such as when other rows still reference
                // this item, is turned into the in-use domain error.
                var entity = repository.Find(id);

                repository.Remove(entity);
                context.SaveChanges();
            }
            catch (DbUpdateException)
            {
                domainValidator.ThrowErrorMessage(DomainValidation.SystemErrorCode.Nomenclature_CannotBeDeletedBecauseInUse);
            }
            
        }

        [HttpPut]
        [Route("{nomenclatureFromId}/ChangeViewOrder/{nomenclatureToId}")]
        public virtual IHttpActionResult ChangeViewOrder(int nomenclatureFromId, int nomenclatureToId, [FromBody]TFilter filter)
        {
            if ((viewOrderService).GetType() == typeof(ViewOrderService<EvaluationIndexType>))
            {
                var actionWorkflow = new ActionWorkflow{Note = $"NomenclatureV2:ChangeViewOrder(EvaluationIndex): Преглед номенклатури ->Размяна на ред на показатели на оценки от id: {nomenclatureFromId} към id: {nomenclatureToId}"};
                actionWorkflowService.Create(actionWorkflow);
            }
            if (filter == null)
            {
                filter = new TFilter();
            }

            // The service changes the order, and SaveChanges then commits it. The returned page is
            // read from the whole set ordered by ViewOrder. The filter supplies only Offset and
            // Limit here; its text and active criteria are not applied.
            viewOrderService.ChangeViewOrder(nomenclatureFromId, nomenclatureToId);

            context.SaveChanges();

            var queryable = repository.OrderBy(e => e.ViewOrder);

            var entities = queryable.Skip(filter.Offset)
                    .Take(filter.Limit)
                    .ToList();

            var result = new SearchResultDto<T>
            {
                TotalCount = queryable.Count(),
                Result = entities
            };

            return Ok(result);
        }

        [HttpPut]
        [Route("SortByName")]
        public virtual IHttpActionResult SortByName([FromBody]TFilter filter)
        {
            if (filter == null)
            {
                filter = new TFilter();
            }

            // Every row is loaded, ordered by Name, and renumbered from 1. For example, names B,
            // A, C get ViewOrder values A=1, B=2, C=3. The loaded entities come through the
            // repository without AsNoTracking, and SaveChanges then saves the new numbers.
            var entities = repository.OrderBy(e => e.Name).ToList();

            for (int i = 0; i <= entities.Count - 1; i++)
            {
                entities[i].ViewOrder = i + 1;
            }

            context.SaveChanges();

            // Paging happens in memory on the renumbered list, so TotalCount is the full row
            // count.
            var data = entities.OrderBy(e => e.ViewOrder)
                      .Skip(filter.Offset)
                      .Take(filter.Limit)
                      .ToList();

            var result = new SearchResultDto<T>
            {
                TotalCount = entities.Count,
                Result = data
            };

            return Ok(result);
        }

        /// <summary>
        /// The include paths are read from a new T instance, and each one is applied with Include.
        /// The query is not marked AsNoTracking here; the list endpoint adds that itself.
        /// </summary>
        private IQueryable<T> GetQueryWithAllIncludes()
        {
            var query = context.Set<T>().AsQueryable();

            var entity = new T();

            foreach (var includeString in entity.GetIncludes().ToList())
            {
                query = query.Include(includeString);
            }

            return query;
        }
    }
}
