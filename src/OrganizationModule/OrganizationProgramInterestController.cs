/*
 * Serves organization program-interest parts under the OrganizationCommit route. The generic base
 * controller does the work, and this class adds only GetCustomLogic. That hook fills the entity's
 * program commit and program priority part from the ids it already holds.
 */
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.Services;
using System.Web.Http;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ActionWorkflows.Services;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationProgramInterest")]
    public class OrganizationProgramInterestController : AuthorizedPartController<OrganizationLot, OrganizationCommit, OrganizationProgramInterestPart, OrganizationProgramInterest>
    {
        public OrganizationProgramInterestController(
            RisDbContext context, 
            PermissionVerificator permissionVerificator, 
            ActionWorkflowService actionWorkflowService
            ) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
        /// <summary>
        /// The commit is resolved first, because its Id is the scope for finding the priority part.
        /// </summary>
        protected override void GetCustomLogic(OrganizationProgramInterest entity)
        {
            // Without a program lot, both navigation properties keep whatever values they already
            // had.
            if (entity.ProgramLotId != null)
            {
                // excludeCurrentLot: true is passed, so the lookup is asked for the actual commit
                // of the program lot apart from the current lot.
                entity.ProgramCommit =
                    CustomLogicService.GetActualCommit<ProgramCommit>(entity.ProgramLotId, excludeCurrentLot: true,
                        context: context);
                // Nested, so the priority part is looked up only after a program commit has been
                // assigned.
                if (entity.ProgramPriorityInitialPartId != null)
                {
                    entity.ProgramPriorityPart =
                        CustomLogicService.GetActualPart<ProgramPriorityPart, ProgramPriority>(
                            entity.ProgramPriorityInitialPartId,
                            entity.ProgramCommit.Id, context);
                }
            }
        }
    }
}
