/*
 * HTTP endpoints over the dissertations register: a free-text name search passed straight to
 * RdRepository, and a lookup that maps a local scientist lot to its register id before fetching
 * data.
 */
using System.Web.Http;
using System.Data.Entity;
using System.Linq;
using LanriZa.ScientistModule;
using System;
using Npgsql;
using LanriZa.RegisterDissertationsIntegrationModule.Models;
using System.Web.Hosting;
using RazorEngine.Templating;

namespace LanriZa.RegisterDissertationsIntegrationModule
{
	[RoutePrefix("api/RegisterDissertations")]
	public class RegisterDissertationsController : ApiController
	{
		private readonly RdRepository repository;
		private readonly RisDbContext context;

		public RegisterDissertationsController(RdRepository repository, RisDbContext context)
		{
			this.repository = repository;
			this.context = context;
		}

		[HttpGet, Route("")]
		public IHttpActionResult Get(string searchPattern = null)
		{
			var results = repository.Search(searchPattern);

			return Ok(results);
		}

		[HttpGet, Route("getFullInfo")]
		public IHttpActionResult GetFullInfo(int lotId)
		{

			// Single throws when no scientist lot has this id, so an unknown id fails instead of
			// returning empty.
			var scientistLot = context.ScientistLots.Single(o => o.Id == lotId);
			if (scientistLot.RegisterDissertationsPersonId.HasValue)
			{
				var data = repository.GetData(scientistLot.RegisterDissertationsPersonId.Value);
				return Ok(data);
			}
			// A lot not linked to the register answers 200 with a null body.
			return Ok<object>(null);
		}
	}
}
