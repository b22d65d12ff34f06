/*
 * Web API endpoint that lists organizations for a nomenclature lookup. It first runs the read
 * permission check and then builds a predicate. Public users are limited to the organization lots
 * they are authorized for, and an optional text filter matches the organization name. Only active
 * or historic commits are queried, each projected to its lot id and name, then ordered and paged
 * with the filter's Offset and Limit.
 */
using LanriZa.EvaluationModule.Nomenclatures.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Nomenclatures.Dtos;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using System;
using System.Linq;
using System.Web.Http;
using LanriZa.Extensions;
using AbInfrastructure.EntityData.Linq;
using LotState = AbInfrastructure.Register.CommitState;

namespace LanriZa.EvaluationModule.Nomenclatures
{
    [RoutePrefix("api/Nomenclature/Organization")]
    public class OrganizationController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;

        public OrganizationController(RisDbContext context, PermissionVerificator permissionVerificator, UserContext userContext, LotUserService lotUserService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
        }

        [Route("")]
        public virtual IHttpActionResult Get([FromUri] NomenclatureFilter filter)
        {
            // The permission check runs before any filter or query is built.
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            if (filter == null)
            {
                filter = new NomenclatureFilter();
            }

            var query = PredicateBuilder.True<OrganizationCommit>();
            if (this.userContext.IsPublicUser)
            {
                // The authorized lot ids are loaded once. Contains on this list becomes a
                // membership test in the query, so an empty list yields no organizations.
                var ids = this.lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));
                query = query.And(e => ids.Contains(e.LotId));
            }
            if (!string.IsNullOrWhiteSpace(filter.TextFilter))
            {
                // Trimmed, case-insensitive substring match on the name stored in the commit's
                // basic part.
                query = query.And(e => e.OrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
            }

            var queryResult = this.context.OrganizationCommits
                .Where(e => e.State == LotState.Active || e.State == LotState.Historic)
                .Where(query)
                .Select(e => new {Id = e.LotId, e.OrganizationBasicPart.Entity.Name})
                .OrderBy(e => e)
                .GetPaged(filter.Offset, filter.Limit);

            return this.Ok(queryResult);
        }
    }
}
