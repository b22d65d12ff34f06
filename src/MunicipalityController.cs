/*
 * Adds a "Custom" listing of active municipalities filtered by name text and district, with
 * optional paging, plus a lookup by id. Each filter is appended to a predicate that starts as
 * always-true, so omitted parameters simply add nothing.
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
	[RoutePrefix("api/Nomenclature/Municipality")]
	public class MunicipalityController : NomenclatureController<Municipality>
	{
		public MunicipalityController(RisDbContext context, IViewOrderService<Municipality> viewOrderService)
			: base(context, viewOrderService)
		{

		}

		[Route("Custom")]
		[HttpGet]
		public IHttpActionResult GetCustom(
			int? districtId = null,
			string textFilter = null,
			int? limit = null,
			int? offset = null)
		{
			// Starting from True lets each optional filter be added with And without
			// special-casing the first one.
			Expression<Func<Municipality, bool>> condition = PredicateBuilder.True<Municipality>();

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				var textExpressions = new List<Expression<Func<Municipality, string>>>();
				textExpressions.Add(e => e.Name);

				// Name is the only text property handed to AndOrStringContains together with the
				// raw filter.
				condition = condition.AndOrStringContains(textExpressions, textFilter);
			}

			if (districtId.HasValue)
			{
				// A null districtId skips this step, so municipalities of every district are
				// listed.
				condition = condition.And(e => e.DistrictId == districtId);
			}

            // The active-only rule is added last but still combines with AND, so it applies to
            // every request.
            condition = condition.And(e => e.IsActive);

            IQueryable<Municipality> query = repository.OrderByDescending(e => e.ViewOrder).ThenBy(e => e.Id).Where(condition);

			// Offset without limit is ignored. With limit=20 and offset=40, rows 41–60 of the
			// ordered list are returned.
			var nomenclatures =  limit != null ? query.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList() : query.ToList() ;

			return Ok(nomenclatures);
		}

		[Route("Custom/{id:int}")]
		[HttpGet]
		public IHttpActionResult GetCustomById(int id)
		{
			// Single throws when no municipality has this id. Inactive entries are returned too,
			// since no IsActive check applies here.
			Municipality nomenclature = repository.Single(e => e.Id == id);
			return Ok(nomenclature);
		}
	}
}
