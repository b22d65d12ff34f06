/*
 * Serves the financing information part of a project commit and adds the lookup of the
 * competitions and programs that finance the project. GetCustomLogic checks four optional lot ids
 * independently: primary and additional financing, for competitions and for programs. For each id
 * present, it stores that lot's actual commit on the matching navigation property using the shared
 * context.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.Services;

namespace LanriZa.ProjectModule
{
    [RoutePrefix("api/ProjectCommit/ProjectFinancingInformation")]
    public class ProjectFinancingInformationController :
        AuthorizedSinglePartController<ProjectLot, ProjectCommit, ProjectFinancingInformationPart, ProjectFinancingInformation>
    {
        public ProjectFinancingInformationController(RisDbContext context, PermissionVerificator permissionVerificator,
            ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }

        protected override void GetCustomLogic(ProjectFinancingInformation entity)
        {
            // An id without a value leaves its commit property untouched. For example, a project
            // with only primary program financing gets just ProgramCommitPrimaryFinancing filled.
            if (entity.CompetitionLotAdditionalFinancingId.HasValue)
            {
                entity.CompetitionCommitAdditionalFinancing = CustomLogicService.GetActualCommit<CompetitionCommit>
                    (entity.CompetitionLotAdditionalFinancingId, true, context);
            }

            if (entity.CompetitionLotPrimaryFinancingId.HasValue)
            {
                entity.CompetitionCommitPrimaryFinancing = CustomLogicService.GetActualCommit<CompetitionCommit>
                    (entity.CompetitionLotPrimaryFinancingId, true, context);
            }

            if (entity.ProgramLotAdditionalFinancingId.HasValue)
            {
                entity.ProgramCommitAdditionalFinancing = CustomLogicService.GetActualCommit<ProgramCommit>
                    (entity.ProgramLotAdditionalFinancingId, true, context);
            }

            if (entity.ProgramLotPrimaryFinancingId.HasValue)
            {
                entity.ProgramCommitPrimaryFinancing = CustomLogicService.GetActualCommit<ProgramCommit>
                    (entity.ProgramLotPrimaryFinancingId, true, context);
            }
        }
    }
}
