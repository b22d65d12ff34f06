/*
 * Serves two paged, name-filtered user lookup lists from the EMS database over HTTP GET. Each
 * action checks internal-user read permission, substitutes a default filter when none is bound,
 * optionally narrows by full name, orders by full name and returns the total match count with one
 * page. The actions differ only in route and in the user type text they require.
 */
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Dtos;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using System;
using System.Linq;
using System.Web.Http;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Integrations;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule
{
    [RoutePrefix("api/GroupModificationNomenclature/User")]
    public class GroupModificationNomenclatureUserController : ApiController
    {
        private readonly RisDbContext context;
        private readonly GroupModificationService groupModificationService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly LotUserService lotUserService;
        private readonly UserContext userContext;
        private readonly EmsDbContext emsContext;

        public GroupModificationNomenclatureUserController(EmsDbContext emsContext, PermissionVerificator permissionVerificator)
        {
            this.emsContext = emsContext;
            this.permissionVerificator = permissionVerificator;
        }

        [Route("")]
        [HttpGet]
        public IHttpActionResult GetUser([FromUri] NomenclatureFilter filter)
        {
            // The check runs before any filter handling, so it applies even when no query
            // parameters are sent.
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            if (filter == null)
            {
                filter = new NomenclatureFilter();
            }

            // Starting from an always-true predicate lets the name condition be appended only when
            // text is given; with blank text every user of the type matches.
            var predicate = PredicateBuilder.True<User>();

            if (!String.IsNullOrWhiteSpace(filter.TextFilter))
            {
                // Both sides are trimmed and lowercased, so a filter of " ANN " matches any full
                // name containing "ann" in any case.
                predicate = predicate.And(e => e.Fullname.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
            }
            // The type test is a substring match, not equality.
            var res = emsContext.Users.Where(e => e.UserType.Contains("rndUser"))
                .Where(predicate)
                .OrderBy(e => e.Fullname);

            // The count covers the whole filtered set before paging: with 45 matches, offset 20
            // and limit 10, TotalCount is 45 and Result holds matches 21 to 30.
            return Ok(new SearchResultDto<User>
            {
                TotalCount = res.Count(),
                Result = res.Skip(filter.Offset).Take(filter.Limit).ToList()
            });
        }

        [Route("Expert")]
        [HttpGet]
        public IHttpActionResult GetExpertUser([FromUri] NomenclatureFilter filter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            if (filter == null)
            {
                filter = new NomenclatureFilter();
            }

            var predicate = PredicateBuilder.True<User>();

            if (!String.IsNullOrWhiteSpace(filter.TextFilter))
            {
                predicate = predicate.And(e => e.Fullname.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
            }
            // Same query as GetUser, but selecting users whose type contains "emsUser".
            var res = emsContext.Users.Where(e => e.UserType.Contains("emsUser"))
                .Where(predicate)
                .OrderBy(e => e.Fullname);

            return Ok(new SearchResultDto<User>
            {
                TotalCount = res.Count(),
                Result = res.Skip(filter.Offset).Take(filter.Limit).ToList()
            });
        }
    }
}
