/*
 * Lists scientists for selection. It reads scientist commits in the Actual or
 * ActualWithModification state and returns each one's lot number together with the name and
 * alternative name from its basic part.
 */
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Nomenclature;
using System.Data.Entity;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Portal.PublicSearch.RasDtos;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/PersonLot")]
    public class PersonLotNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        public PersonLotNomenclatureController(RisDbContext context)
        {
            this.context = context;
        }


        [HttpGet]
        [Route("")]
        public IHttpActionResult Get()
        {
            // Only those two commit states qualify, so commits in any other state never appear in
            // the list.
            var scientistCommits = context.ScientistCommits.Include(e => e.Lot).Include(e => e.ScientistBasicPart.Entity)
                .Where(e => (e.State == CommitState.Actual || e.State == CommitState.ActualWithModification));

            // The projection into an anonymous type fetches just the three columns and serializes
            // them as Number, Name and NameAlt. ToList runs the query before the response is
            // built.
            var scientists = scientistCommits.Select(e => new
                {
                    Number = e.Lot.Number,
                    Name = e.ScientistBasicPart.Entity.Name,
                    NameAlt = e.ScientistBasicPart.Entity.NameAlt,
                })
                .ToList();

            return Ok(scientists);
        }
    }
}
