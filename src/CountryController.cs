/*
 * Serves active Country entries under api/Nomenclature/Country by overriding the base listing.
 * Only the text filter and paging are applied; the other query parameters are accepted but never
 * read here.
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
	[RoutePrefix("api/Nomenclature/Country")]
	public class CountryController : NomenclatureController<Country>
	{
		public CountryController(RisDbContext context, IViewOrderService<Country> viewOrderService)
			: base(context, viewOrderService)
		{

        }

        public override IHttpActionResult Get(string textFilter = null, int? limit = null, int? offset = null, bool getOnlyChild = false, int? organizationLotId = null, int? level = null, int? parentId = null, string alias = null, bool excludeAlias = false, Nomenclatures.NSIQualificationType? nsiQualificationType = null, int? groupModificationId = null)
        {
			Expression<Func<Country, bool>> condition = Infrastructure.Linq.PredicateBuilder.True<Country>();

            condition = condition.And(e => e.IsActive);

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				// Both sides are trimmed and lowercased, so the filter " ab" matches a name such
				// as "Xab " as a substring.
				condition = condition.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
			}

			// Highest ViewOrder comes first, and Id breaks ties so that pages stay in a stable
			// order between requests.
			IQueryable<Country> query = repository.OrderByDescending(e => e.ViewOrder).ThenBy(e => e.Id).Where(condition);

			// Paging applies only when limit is given, and offset then defaults to 0. For example,
			// limit=10 and offset=20 returns rows 21–30, while an offset without a limit is
			// ignored.
			var nomenclatures = limit != null ? query.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList() : query.ToList();

			return Ok(nomenclatures);
        }
    }
}
