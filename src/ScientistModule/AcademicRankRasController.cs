/*
 * Serves an anonymous, paged lookup of academic ranks from the RAS scientist nomenclature. The Get
 * action forwards the filter and paging to RasScientistNomenclatureService and returns its list as
 * is.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using Dapper;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.NomenclatureCode;
using LanriZa.Lots.ScientistModule;

namespace LanriZa.ScientistModule
{
    [AllowAnonymous]
    [RoutePrefix("api/Nomenclature/Ras/Person/AcademicRank")]
    public class AcademicRankRasController : ApiController
    {
        private readonly RasScientistNomenclatureService rasScientistNomenclatureService;

        public AcademicRankRasController(RasScientistNomenclatureService rasScientistNomenclatureService)
        {
            this.rasScientistNomenclatureService = rasScientistNomenclatureService;
        }

        [AllowAnonymous]
        [Route("")]
        public async Task<IHttpActionResult> Get(string textFilter = null, int limit = 10, int offset = 0)
        {
            // nameof(AcademicRank) yields "AcademicRank", so renaming that class also changes the
            // key sent to the service. Omitted paging becomes limit 10 and offset 0.
            var list = await rasScientistNomenclatureService.GetNomenclatureAsync(nameof(AcademicRank), limit, offset, textFilter);
            return Ok(list);
        }
    }
}
