/*
 * Serves a read-only lookup list of program lots. For each program commit that is approved or
 * locked, it returns the lot number with the program name and alternate name.
 */
using System.Linq;
using System.Web.Http;
using Autofac;
using LanriZa.ProgramModule.Models;
using System.Data.Entity;
using AbInfrastructure.Register;

namespace LanriZa.Lots.ProgramModule.Nomenclatures {
    [RoutePrefix("api/Program/Nomenclature/ProgramLot")]
    public class ProgramLotNomenclatureController : ApiController {
        private readonly RisDbContext context;

        public ProgramLotNomenclatureController(RisDbContext context) {
            this.context = context;
        }
        
        [HttpGet]
        [Route("")]
        public IHttpActionResult Get() {
            // Both approved and locked commits count, so a lot whose commit is locked still
            // appears. The projection runs in the database, and only the three selected values
            // come back.
            var result = context.ProgramCommits.Include(e => e.Lot)
                .Include(e => e.ProgramBasicPart.Entity)
                .Where(
                    e => e.State == CommitState.Approved || e.State == CommitState.Locked
                )
                .Select(e => new {
                    e.Lot.Number,
                    e.ProgramBasicPart.Entity.Name,
                    e.ProgramBasicPart.Entity.NameAlt
                }).ToList();
            return Ok(result);
        }
    }
}
