/*
 * Serves competition commits for one financing organization lot, found from the id of a financing
 * organization commit. The request first resolves that commit's lot, then verifies read permission
 * on the lot, records an action workflow entry naming the looked-up id, and only then queries
 * competition commits whose basic part entity belongs to the lot.
 */
namespace LanriZa.FinancingOrganizationModule
{
    using System.Data.Entity;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Http;

    using LanriZa.ActionWorkflows.Models;
    using LanriZa.ActionWorkflows.Services;
    using LanriZa.FinancingOrganizationModule.Models;
    using LanriZa.Infrastructure.Permissions;
    using AbInfrastructure.Register;

    [RoutePrefix("api/FinancingOrganizationCompetition")]
    public class FinancingOrganizationCompetitionController : ApiController
    {
        private readonly DbSet<LanriZa.CompetitionModule.Models.CompetitionCommit> commitRepository;

        private readonly RisDbContext context;

        private readonly ActionWorkflowService actionWorkflowService;

        private readonly PermissionVerificator permissionVerificator;

        public FinancingOrganizationCompetitionController(RisDbContext context, ActionWorkflowService actionWorkflowService, PermissionVerificator permissionVerificator)
        {
            this.context = context;
            // Taken from the same context as the lot lookup, so both queries share one context.
            this.commitRepository = context.Set<LanriZa.CompetitionModule.Models.CompetitionCommit>();
            this.actionWorkflowService = actionWorkflowService;
            this.permissionVerificator = permissionVerificator;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit, or more than one, has this id, so an unknown id fails
            // before the permission check.
            var lotId = this.context.FinancingOrganizationCommits.Single(e => e.Id == id).LotId;
            // Permission is checked against the resolved lot, not against the commit id from the
            // route.
            this.permissionVerificator.Verify("registerRnd#read", lotId, typeof(FinancingOrganizationLot));

            var actionWorkflow = new ActionWorkflow()
                                     {
                                         FinancingOrganizationLotId =
                                             lotId,
                                         Note =
                                             $"FinancingOrganizationCompetition:GetById: Преглед на конкурсите на финансираща организация чрез id - {id}"
                                     };

            this.actionWorkflowService.Create(actionWorkflow);

            // The query is deferred and runs only when the result is enumerated for the response;
            // commits in any state other than the five listed are left out.
            var commits =
                this.commitRepository.Include(e => e.CompetitionBasicPart.Entity)
                    .Where(
                        e => e.CompetitionBasicPart.Entity.FinancingOrganizationLotId == lotId
                             && (e.State == CommitState.LastApproved || e.State == CommitState.Added
                                 || e.State == CommitState.Edited || e.State == CommitState.NotApproved
                                 || e.State == CommitState.Draft));

            return this.Ok(commits);
        }
    }
}
