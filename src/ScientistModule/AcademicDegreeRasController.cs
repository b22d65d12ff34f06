/*
 * Serves an anonymous, paged lookup of academic degrees from the RAS scientist nomenclature. The
 * Get action passes the query's filter and paging values straight to
 * RasScientistNomenclatureService and returns its list unchanged.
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
    [RoutePrefix("api/Nomenclature/Ras/Person/AcademicDegree")]
    public class AcademicDegreeRasController : ApiController
    {
        private readonly RasScientistNomenclatureService rasScientistNomenclatureService;

        public AcademicDegreeRasController(RasScientistNomenclatureService rasScientistNomenclatureService)
        {
            this.rasScientistNomenclatureService = rasScientistNomenclatureService;
        }

        [AllowAnonymous]
        [Route("")]
        public async Task<IHttpActionResult> Get(string textFilter = null, int limit = 10, int offset = 0)
        {
            // The nomenclature key is the literal "AcademicDegree". When the query omits paging,
            // limit 10 and offset 0 are sent, so a bare request returns at most the first ten
            // entries.
            var list = await rasScientistNomenclatureService.GetNomenclatureAsync("AcademicDegree", limit, offset, textFilter);
            return Ok(list);
        }
    }
}
