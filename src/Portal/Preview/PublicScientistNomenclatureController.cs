/*
 * Returns the single scientist record that the nomenclature service fetches asynchronously for a
 * scientist lot id, wrapped in a 200 OK response.
 */
using System.Threading.Tasks;
using System.Web.Http;
using LanriZa.Lots.ScientistModule;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/PublicScientist")]
    public class PublicScientistNomenclatureController : ApiController
    {
        private readonly RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService;

        public PublicScientistNomenclatureController(RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService)
        {
            this.rasScientistCommitNomenclatureService = rasScientistCommitNomenclatureService;
        }

        /// <summary>
        /// No verb attribute is set; by Web API convention, an action whose name starts with Get
        /// answers GET requests.
        /// </summary>
        [Route("Nomenclature/{scientistLotId}")]
        public async Task<IHttpActionResult> Get(int scientistLotId)
        {
            var result = await rasScientistCommitNomenclatureService.GetSingleScientistFromRasAsync(scientistLotId);
            return Ok(result);
        }

      
    }
}
