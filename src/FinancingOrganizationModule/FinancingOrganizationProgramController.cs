/*
 * Looks up a financing organization commit by id, checks read permission on that commit's lot,
 * records an action workflow entry, then returns the program commits tied to the same lot. The
 * permission check comes before the workflow record and the query.
 */
using System;
using System.Linq;
using System.Web.Http;
using LanriZa.ProgramModule.Models;
using System.Data.Entity;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.FinancingOrganizationModule
{
    [RoutePrefix("api/FinancingOrganizationProgram")]
    public class FinancingOrganizationProgramController : ApiController
    {
        private readonly DbSet<ProgramCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly PermissionVerificator permissionVerificator;

        public FinancingOrganizationProgramController(RisDbContext context, ActionWorkflowService actionWorkflowService, PermissionVerificator permissionVerificator)
        {
            this.context = context;
            commitRepository = context.Set<ProgramCommit>();
            this.actionWorkflowService = actionWorkflowService;
            this.permissionVerificator = permissionVerificator;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id, so an unknown id fails instead of yielding
            // an empty result.
            var fundingCommit = context.FinancingOrganizationCommits.Single(e => e.Id == id);
            int lotId = fundingCommit.LotId;
            // Permission is checked against the lot the commit belongs to, not the commit itself.
            permissionVerificator.Verify("registerRnd#read", lotId, typeof(FinancingOrganizationLot));

            var workflow = new ActionWorkflow()
            {
                FinancingOrganizationLotId = lotId,
                Note = $"FinancingOrganizationProgram:GetById: Търсене на програми на финансиращи организация с Id - {id}"
            };
            // The note carries the requested commit id, while the workflow links to its lot.
            actionWorkflowService.Create(workflow);

            // This returns program commits for every program in the lot, not just one. It keeps
            // only these five states and loads each commit's basic part entity.
            var baseQuery = commitRepository.Include(e => e.ProgramBasicPart.Entity)
                .Where(e => e.ProgramBasicPart.Entity.FinancingOrganizationLotId == lotId && (e.State == CommitState.New || e.State == CommitState.Active || e.State == CommitState.DeleteModification || e.State == CommitState.Modification || e.State == CommitState.RevertActive));
            // The query is passed to Ok without being run, so it executes when the response is
            // serialized.
            return Ok(baseQuery);
        }
    }
}
