/*
 * Read-only endpoint that lists the lot number and the basic-part name and alternate name for
 * every organization commit in an activated state.
 */
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using LanriZa.OrganizationModule;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/Organization/Nomenclature/OrganizationLot")]
    public class OrganizationLotNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        public OrganizationLotNomenclatureController(RisDbContext context)
        {
            this.context = context;
        }

        [HttpGet]
        [Route("")]
        public IHttpActionResult Get()
        {
            // The projection itself decides which tables are joined, so the Includes add nothing
            // to the result. Only Activated and ActivatedAfterCreate commits pass. The list has
            // one item per matching commit with no grouping by lot, so a lot with two such commits
            // is listed twice.
            var query = context.OrganizationCommits
                .Include(e => e.Lot)
                .Include(e => e.OrganizationBasicPart.Entity)
                .Where(e => e.State == CommitState.Activated
                    || e.State == CommitState.ActivatedAfterCreate)
                .Select(e => new
                {
                    number = e.Lot.Number,
                    name = e.OrganizationBasicPart.Entity.Name,
                    nameAlt = e.OrganizationBasicPart.Entity.NameAlt
                }).ToList();

            return Ok(query);
        }
    }
}
