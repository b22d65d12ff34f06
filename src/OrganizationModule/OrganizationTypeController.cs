/*
 * Serves organization types through the generic nomenclature controller, replacing its listing
 * with one that keeps only active entries ordered by name. The listing accepts an optional text
 * filter and optional paging. A second action runs the same filter and paging but keeps only two
 * specific alternate names, for reports.
 */
using LanriZa.Infrastructure;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure.Linq;
using LanriZa.Nomenclatures;
using LanriZa.OrganizationModule;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/Organization/Nomenclature/OrganizationType")]
    public class OrganizationTypeController : NomenclatureController<OrganizationType>
    {
        public OrganizationTypeController(RisDbContext context
            , IViewOrderService<OrganizationType> viewOrderService) : base(context, viewOrderService)
        {

        }

        /// <summary>
        /// Of its parameters, this listing reads only textFilter, limit and offset.
        /// </summary>
        public override IHttpActionResult Get(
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
            // Starts from an always-true predicate so the later conditions can be chained with
            // And.
            Expression<Func<OrganizationType, bool>> expression = PredicateBuilder.True<OrganizationType>();
            expression = expression.And(e => e.IsActive);

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // Trims and lowercases both sides before comparing, so a filter of " Uni " matches
                // a name of "University Hospital".
                expression = expression.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
            }

            // Entity Framework needs the name ordering before it can apply Skip.
            IQueryable<OrganizationType> accountQuery = repository
                .OrderBy(e => e.Name)
                .Where(expression);

            // With no limit, every matching row is returned; with limit 10 and no offset, the
            // query runs Skip(0).Take(10), which returns the first ten names.
            var query = limit.HasValue
                ? accountQuery.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).ToList()
                : accountQuery.ToList();

            return Ok(query);
        }

        /// <summary>
        /// Same active, text and paging rules as the listing above.
        /// </summary>
        [Route("ForReport")]
        public IHttpActionResult GetForReport(
            string textFilter = null,
            int? limit = null,
            int? offset = null)
        {
            Expression<Func<OrganizationType, bool>> expression = PredicateBuilder.True<OrganizationType>();
            expression = expression.And(e => e.IsActive);

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                expression = expression.And(e => e.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
            }

            // Alternate names are trimmed and compared exactly, so a differently cased value is
            // matched only if the database collation ignores case.
            IQueryable<OrganizationType> accountQuery = repository
                .OrderBy(e => e.Name)
                .Where(expression)
                .Where(e => e.NameAlt.Trim() == "Scientific organization" || e.NameAlt.Trim() == "University");

            var query = limit.HasValue
                ? accountQuery.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).ToList()
                : accountQuery.ToList();

            return Ok(query);
        }
    }
}
