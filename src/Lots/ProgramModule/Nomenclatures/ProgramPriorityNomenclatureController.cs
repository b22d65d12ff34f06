/*
 * Serves the priorities of one program, found by its lot number, as a lookup list. It first finds
 * the program's approved or locked commit. It then lists the priority parts of that commit with
 * their initial part id, code, name and alternate name.
 */
using System.Linq;
using System.Web.Http;
using Autofac;
using LanriZa.ProgramModule.Models;
using System.Data.Entity;
using AbInfrastructure.Register;

namespace LanriZa.Lots.ProgramModule.Nomenclatures {
    [RoutePrefix("api/Program/Nomenclature/ProgramPriority")]
    public class ProgramPriorityNomenclatureController : ApiController {
        private readonly RisDbContext context;

        public ProgramPriorityNomenclatureController(RisDbContext context) {
            this.context = context;
        }

        [HttpGet]
        [Route("{programNumber:int}")]
        public IHttpActionResult Get(int programNumber) {
            // Single throws when no commit for this number is approved or locked, or when more
            // than one is. In that case the request fails instead of returning an empty list.
            var actualCommit = context.ProgramCommits
                .Include(e => e.Lot)
                .Single(
                    e => e.Lot.Number == programNumber && 
                        (e.State == CommitState.Approved || e.State == CommitState.Locked));

            // The initial part id is exposed under the key ProgramPriorityInitialPartId, not the
            // part's own id.
            var result = context.ProgramPriorityParts.Where(e => e.CommitId == actualCommit.Id)
                .Select(
                    e => new {
                        ProgramPriorityInitialPartId = e.InitialPartId,
                        e.Entity.Code,
                        e.Entity.Name,
                        e.Entity.NameAlt
                    }
                ).ToList();
            return Ok(result);
        }
    }
}
