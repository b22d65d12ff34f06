/*
 * Serves the result list for a nomenclature selector. Get combines a permission check, a
 * public-user restriction to authorized lots and an optional text filter into one predicate, then
 * queries visible commit states. It optionally pages the results and appends a state label to each
 * name. Each call also records an action workflow entry before returning.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData.Linq;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Portal.Models;
using LanriZa.Infrastructure.Permissions;
using LanriZa.OrganizationModule;
using LanriZa.ResultModule.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;

namespace LanriZa.Lots.ResultModule
{
    [RoutePrefix("api/ResultCommitNomenclature")]
    public class ResultCommitNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;
        private readonly ActionWorkflowService actionWorkflowService;

        public ResultCommitNomenclatureController(
            RisDbContext context,
            PermissionVerificator permissionVerificator,
            UserContext userContext,
            LotUserService lotUserService,
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("")]
        public IHttpActionResult Get(int? organizationLotId = null, bool includeDeleted = false, string textFilter = null, int? limit = null, int? offset = null)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var predicate = PredicateBuilder.True<ResultCommit>();

            // Public users see only results whose lot id is among their authorized ResultLot ids;
            // other users get no restriction here.
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ResultLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                // An all-digit filter matches the lot number exactly, so "123" finds lot 123, not
                // names containing 123. Digit strings beyond int range, such as "99999999999",
                // make int.Parse throw OverflowException.
                if (textFilter.All(char.IsDigit))
                {
                    var textFilterNumber = int.Parse(textFilter);
                    predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
                }
                else
                {
                    // Both sides are trimmed and lowercased, so "  Laser " matches a result named
                    // "Laser Cutter".
                    predicate = predicate.And(e => e.ResultBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
                }
            }

            // Actual, New and Modification commits are always included, and Deleted ones only when
            // includeDeleted is true. A null organizationLotId disables the organization filter,
            // and rows are ordered by name.
            var query = context.ResultCommits
               .Include(e => e.ResultBasicPart.Entity)
               .Include(e => e.Lot)
               .Where(e => e.State == CommitState.Actual || e.State == CommitState.New || e.State == CommitState.Modification || (includeDeleted ? e.State == CommitState.Deleted : false))
               .Where(e => organizationLotId != null ? e.ResultBasicPart.Entity.OrganizationLotId == organizationLotId : true)
               .Where(predicate)
               .OrderBy(e => e.ResultBasicPart.Entity.Name);

            // Paging applies only when limit is set, and a missing offset means 0: limit 10 with
            // offset 20 returns rows 21 to 30. Without limit, every matching row is loaded and
            // offset is ignored.
            var result = limit != null
                ? query.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).AsNoTracking().ToList().Select(e =>
                {
                    // Select runs over the materialized list lazily, so the state label is
                    // appended when the result is enumerated, after the workflow entry below is
                    // created.
                    e.ResultBasicPart.Entity.Name = e.ResultBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                    return e;
                })
                : query.ToList().Select(e =>
                {
                    e.ResultBasicPart.Entity.Name = e.ResultBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
                    return e;
                });

            // A workflow entry is created on every call, whether or not any rows match.
            var actionWorkflow = new ActionWorkflow { Note = "ResultCommit:Nomenclature:Get: Преглед на резултати чрез nomenclature-select" };
            this.actionWorkflowService.Create(actionWorkflow);

            return Ok(result);
        }
    }
}
