/*
 * Serves a read-only list of competition lots for lookups: the number, name and alternate name
 * from every commit that is released or actual with a modification.
 */
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.OAuth;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using CompetitionState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Lots.CompetitionModule.Nomenclatures
{
	[RoutePrefix("api/Competition/Nomenclature/CompetitionLot")]
	public class CompetitionLotNomenclatureController : ApiController
	{
		private readonly RisDbContext context;
		public CompetitionLotNomenclatureController(RisDbContext context)
		{
			this.context = context;
		}

		[HttpGet]
		[Route("")]
		public IHttpActionResult Get()
		{
			var query = from e in context.CompetitionCommits.Include(e => e.Lot).Include(e => e.CompetitionBasicPart.Entity)
						where e.State == CompetitionState.Released || e.State == CompetitionState.ActualWithModification
						select new { Number = e.Lot.Number, Name = e.CompetitionBasicPart.Entity.Name, NameAlt = e.CompetitionBasicPart.Entity.NameAlt };

			// ToList runs the query before Ok serializes the anonymous objects.
			var list = query.ToList();
			return Ok(list);
		}


	}
}
