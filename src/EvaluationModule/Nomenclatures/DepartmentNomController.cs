/*
 * Web API endpoint that lists departments for a nomenclature lookup. It builds a predicate from
 * the optional text and lot filters. It then runs a read-only query that projects id, name and lot
 * id. The result is ordered and returned as one page using the filter's Offset and Limit.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.EvaluationModule.Models;
using LanriZa.Extensions;
using LanriZa.Nomenclatures.Dtos;
using System;
using System.Linq;
using System.Web.Http;

namespace LanriZa.EvaluationModule.Nomenclatures
{
    [RoutePrefix("api/Nomenclature/OrganizationDepartment")]
    public class DepartmentNomController : ApiController
    {
        private readonly RisDbContext context;

        public DepartmentNomController(RisDbContext context)
        {
            this.context = context;
        }

        [Route("")]
        public virtual IHttpActionResult Get([FromUri] DepartmentFilter filter)
        {
            // A request with no query parameters binds a null filter, so a new one supplies the
            // default values.
            if (filter == null)
            {
                filter = new DepartmentFilter();
            }

            var query = PredicateBuilder.True<Department>();

            if (!string.IsNullOrWhiteSpace(filter.TextFilter))
            {
                // Trimmed, case-insensitive substring match on the department name.
                query = query.And(e => e.Name.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
            }
            if (filter.LotId.HasValue)
            {
                query = query.And(e => e.OrganizationLotId == filter.LotId.Value);
            }

            // AsNoTracking because the rows are only read and returned, never changed.
            var queryResult = this.context.Departments.AsNoTracking()
                .Where(query)
                .Select(e => new {e.Id, e.Name, e.OrganizationLotId })
                .OrderBy(e => e)
                .GetPaged(filter.Offset, filter.Limit);

            return this.Ok(queryResult);
        }
    }

    public class DepartmentFilter : NomenclatureFilter
    {
        /// <summary>
        /// When set, only departments of this organization lot are returned.
        /// </summary>
        public int? LotId { get; set; }
    }
}
