/*
 * Exposes the financing parts of a financed-person commit under this route prefix. Its actions
 * come from the generic AuthorizedPartController base, since a commit holds its financing parts as
 * a collection, FinancedPersonFinancingParts.
 */
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.RegisterServices;
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.FinancedPersonModule
{
    [RoutePrefix("api/FinancedPersonCommit/FinancedPersonFinancing")]
    public class FinancedPersonFinancingController : AuthorizedPartController<FinancedPersonLot, FinancedPersonCommit, FinancedPersonFinancingPart, FinancedPersonFinancing>
    {
        public FinancedPersonFinancingController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
        }

    }
}
