/*
 * Serves create, read, update, delete, search and ordering endpoints over the entity set of T,
 * taken from the injected context. Every endpoint reads through that set and writes through
 * context.SaveChanges. The list endpoints keep only active records, optionally filtered by a
 * trimmed, case-insensitive name match, and page an ordered query. Display order is kept in each
 * entity's ViewOrder, which is changed either by the view order service or by an alphabetical
 * renumbering.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using System.Reflection;
using LanriZa.Nomenclatures;

namespace LanriZa.Infrastructure
{
    /// <summary>
    ///     Контроллер для работы с номенклатурами.
    /// </summary>
    /// <typeparam name="T">Тип номенклатуры с которой работает контроллер.</typeparam>
    public class NomenclatureController<T> : ApiController
        where T : Nomenclature
    {
        /// <summary>
        ///     Конструктор.
        /// </summary>
        /// <param name="context">
        ///     Контекст данных.
        /// </param>
        /// <param name="viewOrderService">
        /// Сервис изменения порядка элементов.
        /// </param>
        public NomenclatureController(IDbContext context, IViewOrderService<T> viewOrderService)
        {
            this.context = context;
            this.viewOrderService = viewOrderService;
            repository = context.Set<T>();
        }

        [Route("")]
        public virtual IHttpActionResult Get(
            string textFilter = null,
            int? limit = null,
            int? offset = null,
            bool getOnlyChild = false,
            int? organizationLotId = null,
            int? level = null,
            int? parentId = null,
            string alias = null,
            bool excludeAlias = false,
            NSIQualificationType? nsiQualificationType = null,
            int? groupModificationId = null)
        {
            // Starting from an always-true predicate lets each optional filter simply be ANDed on,
            // and inactive records are always excluded.
            var predicate = PredicateBuilder.True<T>();
            predicate = predicate.And(e => e.IsActive);
            // Both sides are trimmed and lowercased, so a filter of "  MATH " matches the name
            // "Applied Mathematics".
            if (!string.IsNullOrWhiteSpace(textFilter))
                predicate = predicate.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));

            // Ordering by Id gives paging a fixed order, and LINQ to Entities also rejects Skip on
            // an unordered query.
            var query = repository.OrderBy(e => e.Id).Where(predicate);

            // Offset counts only when a limit is given: limit 10 with offset 20 returns the 21st
            // to 30th matches by Id, while no limit returns every match.
            var result = limit.HasValue
                ? query.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).ToList()
                : query.ToList();

            return Ok(result);
        }

        /// <summary>
        /// Поиск номенклатура и получение результата поиска в формате SearchResultDto.
        /// </summary>
        /// <param name="textFilter">
        /// Строка для поиска.
        /// </param>
        /// <param name="limit">
        /// Кол-во элементов выборки.
        /// </param>
        /// <param name="offset">
        /// Пропускаемое кол-во элементов выборки.
        /// </param>
        [Route("SearchResult")]
        public virtual SearchResultDto<T> GetSearchResult(
            string textFilter = null,
            int? limit = null,
            int? offset = null,
            string alias = null,
            bool excludeAlias = false)
        {
            var predicate = PredicateBuilder.True<T>();
            predicate = predicate.And(e => e.IsActive);
            if (!string.IsNullOrWhiteSpace(textFilter))
                predicate = predicate.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));

            // Ties in ViewOrder are broken by Id, and AsNoTracking keeps the returned entities out
            // of the context's change tracking.
            var query = context.Set<T>().AsNoTracking().Where(predicate)
                .OrderBy(e => e.ViewOrder)
                .ThenBy(e => e.Id);

            // TotalCount counts all matches before paging, so with 57 matches, offset 50 and limit
            // 10 it reports 57 while Result holds 7; a missing limit becomes int.MaxValue.
            var result = new SearchResultDto<T>
            {
                TotalCount = query.Count(),
                Result = query
                    .Skip(offset.HasValue ? offset.Value : 0)
                    .Take(limit ?? int.MaxValue).ToList()
            };

            return result;
        }

        [HttpGet, Route("{id:int}")]
        public virtual IHttpActionResult Get(int id)
        {
            // Single throws when no entity has this id, so a missing id surfaces as an exception.
            var entity = repository.Single(e => e.Id == id);
            return Ok(entity);
        }

        [Route("")]
        public virtual IHttpActionResult Post(T entity)
        {
            // Once SaveChanges succeeds, EF copies any store-generated values back onto the
            // returned entity.
            repository.Add(entity);
            context.SaveChanges();
            return Ok(entity);
        }

        [Route("")]
        public virtual IHttpActionResult Put(T entity)
        {
            var objSet = ((IObjectContextAdapter)context).ObjectContext.CreateObjectSet<T>();
            EntityType entityType = objSet.EntitySet.ElementType;
            Type t = entity.GetType();
            // Each navigation property in the EF model of T is set to null by name on the incoming
            // object's runtime type, so related objects from the request body are stripped before
            // DetachedUpdate; that type must expose a public property for each such name.
            foreach (NavigationProperty property in entityType.NavigationProperties)
            {
                PropertyInfo propertyInfo = t.GetProperty(property.Name);
                propertyInfo.SetValue(entity, null);
            }

            context.DetachedUpdate(entity);
            context.SaveChanges();
            return Ok(entity);
        }

        [Route("{id:int}")]
        public virtual void Delete(int id)
        {
            try
            {
                // Find returns null for an unknown id, and Remove then throws an
                // ArgumentNullException.
                var entity = repository.Find(id);
                //если пытаемся удалить номенклатуру, которая используется в качестве родителя другими номенклатурами 
                //или на которую есть ссылки, будет эксепшн - так и надо, потому что удалять такие записи запрещено

                repository.Remove(entity);

                context.SaveChanges();
            }
            catch (DbUpdateException)
            {
                throw;
            }
        }
        /// <summary>
        /// Изменение приоритета просмотра номенклатуры.
        /// </summary>
        /// <param name="nomenclatureFromId">
        /// Идентификатор изменяемой номенклатуры.
        /// </param>
        /// <param name="nomenclatureToId">
        /// Идентификатор номенклатуры в месте которой будет произведено изменение.
        /// </param>
        [HttpPut]
        [Route("ChangeViewOrder")]
        public void ChangeViewOrder(int nomenclatureFromId, int nomenclatureToId)
        {
            viewOrderService.ChangeViewOrder(nomenclatureFromId, nomenclatureToId, null);
            context.SaveChanges();
        }

        [HttpPut, Route("SortByName")]
        public void SortByName()
        {
            // Every record, active or not, is renumbered by name from 1: names C, A, B get
            // ViewOrder 3, 1, 2, and because these entities are tracked, SaveChanges writes each
            // change.
            List<T> entities = repository.OrderBy(e => e.Name).ToList();
            for (var i = 0; i < entities.Count; i++)
            {
                entities[i].ViewOrder = i + 1;
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Получить список номенклатур, упорядоченный по наименованию
        /// </summary>
        [HttpGet, Route("GetFilteredByName")]
        public virtual IHttpActionResult GetFilteredByName(string name, int? parameter = null)
        {
            // The query projects to Id and Name pairs shaped as Value and Label, covering all
            // records ordered by name, inactive ones included.
            var values = repository.OrderBy(e => e.Name).Select(e => new { Value = e.Id, Label = e.Name }).ToList();
            return Ok(values);
        }

        protected readonly DbSet<T> repository;
        protected readonly IDbContext context;
        protected readonly IViewOrderService<T> viewOrderService;
    }
}
