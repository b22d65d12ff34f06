/*
 * Exposes the correspondence part of a financed-person commit under this route prefix. All actions
 * come from the generic AuthorizedSinglePartController base, which is given the lot, commit, part
 * and entity types and the injected context, permission verifier and audit service.
 */
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.RegisterServices;
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.FinancedPersonModule
{
    [RoutePrefix("api/FinancedPersonCommit/FinancedPersonCorrespondence")]
    public class FinancedPersonCorrespondenceController : AuthorizedSinglePartController<FinancedPersonLot, FinancedPersonCommit, FinancedPersonCorrespondencePart, FinancedPersonCorrespondence>
    {
        public FinancedPersonCorrespondenceController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
