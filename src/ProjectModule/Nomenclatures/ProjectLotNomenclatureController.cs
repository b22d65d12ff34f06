/*
 * Serves a lookup list of projects on GET: for each project commit in the Active or InPlanning
 * state it returns the lot number with the basic part's name and alternate name.
 */
using System.Linq;
using System.Web.Http;
using System.Data.Entity;
using LanriZa.ProjectModule.Models;

namespace LanriZa.ProjectModule.Nomenclatures
{
    [RoutePrefix("api/Project/Nomenclature/ProjectLot")]
    public class ProjectLotNomenclatureController : ApiController
    {
        private readonly RisDbContext context;

        public ProjectLotNomenclatureController(RisDbContext context)
        {
            this.context = context;
        }

        [HttpGet]
        [Route("")]
        public IHttpActionResult Get()
        {
            // Only Active and InPlanning commits are listed; other states are left out of the
            // lookup.
            var projects = this.context.ProjectCommits.Include(e => e.Lot)
                .Include(e => e.ProjectBasicPart.Entity)
                .Where(e => e.State == AbInfrastructure.Register.RegisterState.Active || e.State == AbInfrastructure.Register.RegisterState.InPlanning);

            // Filter and projection run as one database query at ToList, producing anonymous
            // objects with Number, Name and NameAlt.
            var result = projects
                .Select(r => new
                {
                    r.Lot.Number,
                    Name = r.ProjectBasicPart.Entity.Name,
                    NameAlt = r.ProjectBasicPart.Entity.NameAlt
                }).ToList();
            return Ok(result);
        }
    }
}
