/*
 * Lists the result commits linked to a purpose and logs each lookup as an action workflow entry.
 * Get takes a purpose commit id, finds that commit's lot, and filters result commits whose basic
 * entity points to the lot and whose state is one of five listed states. The query is returned
 * without being run, so it executes when the response is serialized. By then the workflow entry
 * has already been created.
 */
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ResultModule.Models;
using System.Linq;
using System.Web.Http;
using System.Data.Entity;
using LanriZa.Nomenclatures;
using LanriZa.PurposeModule.Models;

namespace LanriZa.PurposeModule
{
    [RoutePrefix("api/PurposeResult")]
    public class PurposeResultController : ApiController
    {
        private readonly DbSet<ResultCommit> commitRepository;
		private readonly RisDbContext context;
        private readonly ActionWorkflowService actionWorkflowService;

		public PurposeResultController(RisDbContext context, ActionWorkflowService actionWorkflowService)
		{
			this.context = context;
			commitRepository = context.Set<ResultCommit>();
            this.actionWorkflowService = actionWorkflowService;
        }

		[Route("{id:int}")]
		public IHttpActionResult Get(int id) //GetResultsByPurposeCommit
		{
			var purposeLotId = context.PurposeCommits.SingleOrDefault(e => e.Id == id).LotId;

			// Matching is by purpose lot, not commit, so any commit id of the same lot returns the
			// same results.
			var result = commitRepository
				.Include(e => e.ResultBasicPart.Entity)
				.Where(e => e.ResultBasicPart.Entity.PurposeLotId == purposeLotId && (e.State == CommitState.Committed || e.State == CommitState.Modification || e.State == CommitState.Erasing || e.State == CommitState.InitialDraft || e.State == CommitState.ActualWithModification));

			// The log entry records the purpose lot and, in its note, the requested commit id.
			var actionWorkflow = new ActionWorkflow
			{
				PurposeLotId = purposeLotId,
				Note = $"PurposeResult:GetById: Преглед на резултатите към цел с id - {id}",
			};

			actionWorkflowService.Create(actionWorkflow);

			return Ok(result);
		}
    }
}
