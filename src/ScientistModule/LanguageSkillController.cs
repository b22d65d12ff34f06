/*
 * Exposes the language-skill parts of scientist commits as Web API endpoints under its route
 * prefix. Every action and permission check comes from the inherited authorized part controller,
 * which receives all three dependencies.
 */
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/LanguageSkill")]
    public class LanguageSkillController : AuthorizedPartController<ScientistLot, ScientistCommit, LanguageSkillPart, LanguageSkill>
    {
        public LanguageSkillController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
        }
    }
}
