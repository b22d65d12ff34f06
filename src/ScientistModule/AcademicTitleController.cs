/*
 * Exposes academic title nomenclature on top of the generic NomenclatureController. It adds a name
 * lookup and replaces the list action with its own filter built from PredicateBuilder.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using AbInfrastructure.Register;
using LanriZa.Infrastructure;
using System.Web.Http;
using System.Linq;
using AbInfrastructure.EntityData.Linq;
using LanriZa.Nomenclatures;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/AcademicTitle")]
    public class AcademicTitleController : NomenclatureController<AcademicTitle>
    {
        public AcademicTitleController(RisDbContext context, IViewOrderService<AcademicTitle> viewOrderService) : base(
            context,
            viewOrderService)
        {
        }

        [HttpGet]
        [Route("getByName")]
        public IHttpActionResult GetByName(string name = null)
        {
            // FirstOrDefault returns the first title that contains the text, and returns null if
            // none does.
            var result = repository.FirstOrDefault(e => e.Name.Contains(name));
            return Ok(result);
        }

        public override IHttpActionResult Get(string textFilter = null, int? limit = null, int? offset = null, bool getOnlyChild = false, int? organizationLotId = null, int? level = null, int? parentId = null,
            string alias = null, bool excludeAlias = false, NSIQualificationType? nsiQualificationType = null, int? groupModificationId = null)
        {
            // Starts from an always-true predicate so that each condition can be ANDed on.
            // Inactive titles are always excluded.
            var predicate = PredicateBuilder.True<AcademicTitle>();

            predicate = PredicateBuilder.And(predicate, e => e.IsActive);

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Both sides are trimmed and lowercased. For example, a textFilter of "  Prof "
                // becomes "prof" and matches any active title whose name contains it.
                predicate = PredicateBuilder.And(predicate, e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
            }

            var query = repository.OrderBy(e => e.ViewOrder).Where(predicate);

            // Paging applies only when limit is given. With limit 10 and no offset the query runs
            // Skip(0).Take(10); with no limit every matching title is returned and offset is
            // ignored.
            var result = limit.HasValue
                ? query.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).ToList()
                : query.ToList();

            return Ok(result);
        }

    }
}
