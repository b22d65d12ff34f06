/*
 * Lists active District entries under api/Nomenclature/District, replacing the base Get with a
 * trimmed, case-insensitive name filter and optional paging. The remaining parameters of the
 * override signature play no part in the query.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Linq;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa
{
	[RoutePrefix("api/Nomenclature/District")]
	public class DistrictController : NomenclatureController<District>
	{
		public DistrictController(RisDbContext context, IViewOrderService<District> viewOrderService)
			: base(context, viewOrderService)
		{

        }

        public override IHttpActionResult Get(string textFilter = null, int? limit = null, int? offset = null, bool getOnlyChild = false, int? organizationLotId = null, int? level = null, int? parentId = null, string alias = null, bool excludeAlias = false, Nomenclatures.NSIQualificationType? nsiQualificationType = null, int? groupModificationId = null)
        {
			Expression<Func<District, bool>> condition = Infrastructure.Linq.PredicateBuilder.True<District>();

            // Inactive districts are excluded whether or not any other filter is given.
            condition = condition.And(e => e.IsActive);

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				// An empty or whitespace-only textFilter skips this step, so the whole active list
				// is returned.
				condition = condition.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
			}

			// Sorting happens before filtering and paging, so Skip/Take cut the list in
			// ViewOrder-descending, then Id order.
			IQueryable<District> query = repository.OrderByDescending(e => e.ViewOrder).ThenBy(e => e.Id).Where(condition);

			// Without limit the full result is loaded. With limit=5 and no offset, the first five
			// rows are returned.
			var nomenclatures = limit != null ? query.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList() : query.ToList();

			return Ok(nomenclatures);
        }
    }
}
