/*
 * Adds a "Custom" listing of active settlements narrowed by name text, district and municipality,
 * with optional paging, and a lookup by id. Each given parameter appends one more AND clause to an
 * always-true predicate before ordering and paging run against the repository.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa
{
	[RoutePrefix("api/Nomenclature/Settlement")]
	public class SettlementController : NomenclatureController<Settlement>
	{
		public SettlementController(RisDbContext context, IViewOrderService<Settlement> viewOrderService)
			: base(context, viewOrderService)
		{

		}

		[Route("Custom")]
		[HttpGet]
		public IHttpActionResult GetCustom(
			int? districtId = null,
			int? municipalityId = null,
			string textFilter = null,
			int? limit = null,
			int? offset = null)
		{
			Expression<Func<Settlement, bool>> condition = PredicateBuilder.True<Settlement>();

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				var textExpressions = new List<Expression<Func<Settlement, string>>>();
				// Only Name is searched by AndOrStringContains for the supplied filter.
				textExpressions.Add(e => e.Name);

				condition = condition.AndOrStringContains(textExpressions, textFilter);
			}

			if (districtId.HasValue)
			{
				// Skipped when districtId is null, leaving settlements of all districts.
				condition = condition.And(e => e.DistrictId == districtId);
			}

			if (municipalityId.HasValue)
			{
				// District and municipality filters combine with AND, so a municipalityId that
				// lies in a different district than districtId yields an empty list.
				condition = condition.And(e => e.MunicipalityId == municipalityId);
			}

            // Applied on every request, so inactive settlements never appear in this listing.
            condition = condition.And(e => e.IsActive);

            IQueryable<Settlement> query = repository.OrderByDescending(e => e.ViewOrder).ThenBy(e => e.Id).Where(condition);

			// Paging needs limit. Offset defaults to 0, so limit=10 alone returns the first ten
			// rows by descending ViewOrder, then Id.
			var nomenclatures = limit != null ? query.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList() : query.ToList() ;

			return Ok(nomenclatures);
		}

		[Route("Custom/{id:int}")]
		[HttpGet]
		public IHttpActionResult GetCustomById(int id)
		{
			// Single throws if the id matches nothing. No IsActive filter applies, so inactive
			// settlements can still be fetched by id.
			Settlement nomenclature = repository.Single(e => e.Id == id);
			return Ok(nomenclature);
		}
	}
}
