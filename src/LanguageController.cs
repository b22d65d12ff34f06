/*
 * Serves active Language entries under api/Nomenclature/Language with its own ordering and paging,
 * and adds a lookup by code. The list goes through the base repository, but the code lookup reads
 * the context's Languages set directly.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Linq;
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa
{
	[RoutePrefix("api/Nomenclature/Language")]
	public class LanguageController : NomenclatureController<Language>
	{
		/// <summary>
		/// Held so that GetByCode can query the Languages set directly without change tracking.
		/// </summary>
		private readonly RisDbContext risDbContext;

		public LanguageController(RisDbContext context, IViewOrderService<Language> viewOrderService)
			: base(context, viewOrderService)
		{
			risDbContext = context;
		}

        public override IHttpActionResult Get(string textFilter = null, int? limit = null, int? offset = null, bool getOnlyChild = false, int? organizationLotId = null, int? level = null, int? parentId = null, string alias = null, bool excludeAlias = false, Nomenclatures.NSIQualificationType? nsiQualificationType = null, int? groupModificationId = null)
        {
			Expression<Func<Language, bool>> condition = Infrastructure.Linq.PredicateBuilder.True<Language>();

            condition = condition.And(e => e.IsActive);

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				condition = condition.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
			}

			// Ordering by "ViewOrder == null" puts entries that have a ViewOrder first, since
			// false sorts before true. Those follow in ascending ViewOrder, then the rest by Name,
			// so orders 2, null, 1 come out as 1, 2, null.
			IQueryable<Language> query = repository.OrderBy(e => e.ViewOrder == null).ThenBy(e => e.ViewOrder).ThenBy(e => e.Name).Where(condition);

			var nomenclatures = limit != null ? query.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList() : query.ToList();

			return Ok(nomenclatures);
        }

		[HttpGet]
		[Route("Code/{code}")]
		public IHttpActionResult GetByCode(string code)
		{
			// The route value is trimmed before comparison. SingleOrDefault yields null, still
			// passed to Ok, when no language has the code, and throws if several share it.
			var nomenclature = risDbContext.Languages.AsNoTracking().SingleOrDefault(e => e.Code == code.Trim());
			return Ok(nomenclature);
		}
	}
}
