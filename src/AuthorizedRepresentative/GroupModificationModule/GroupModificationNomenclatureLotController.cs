/*
 * Serves a paged, name-sorted list of lots of one lot type for group modification, returning the
 * page together with the total match count. The single action starts from all lots supplied by the
 * group modification service and narrows them by type. It then builds one predicate from an
 * optional text filter and, for public users, from the ids of the lots that user is authorized
 * for. Sorting and counting run after every condition is applied, so the count and the page
 * describe the same set.
 */
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Dtos;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using LanriZa.ScientistModule;
using System;
using System.Linq;
using System.Web.Http;
using System.Collections.Generic;
using LanriZa.Infrastructure.OAuth;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule
{
    [RoutePrefix("api/GroupModificationNomenclature/Lot")]
    public class GroupModificationNomenclatureLotController : ApiController
    {
        private readonly RisDbContext context;
        private readonly GroupModificationService groupModificationService;
        private readonly PermissionVerificator permissionVerificator;
        private readonly LotUserService lotUserService;
        private readonly UserContext userContext;

        public GroupModificationNomenclatureLotController(
            RisDbContext context,
            GroupModificationService groupModificationService,
            PermissionVerificator permissionVerificator,
            LotUserService lotUserService,
            UserContext userContext)
        {
            this.context = context;
            this.groupModificationService = groupModificationService;
            this.permissionVerificator = permissionVerificator;
            this.lotUserService = lotUserService;
            this.userContext = userContext;
        }

        [Route("")]
        [HttpGet]
        public IHttpActionResult GetLot([FromUri] GroupModificationLotNomenclatureFilter filter)
        {
            // The read right is checked before the filter is read or any data is loaded.
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // A request with no filter values in the query string can bind to null, and a new
            // filter then supplies its default text, offset and limit.
            if (filter == null)
            {
                filter = new GroupModificationLotNomenclatureFilter();
            }

            // Starting from an always-true predicate lets each optional condition below be chained
            // with And, without a special case for the first one.
            var predicate = PredicateBuilder.True<CommitIntermediate2>();

            var res = groupModificationService.GetLotsData(true);

            res = res.Where(e => e.LotType == filter.LotType);

            if (!String.IsNullOrWhiteSpace(filter.TextFilter))
            {
                // Both sides are trimmed and lower-cased, so the match ignores case and
                // surrounding spaces: a filter of " Inst " matches a lot named "National
                // Institute".
                predicate = predicate.And(e => e.Name.Trim().ToLower().Contains(filter.TextFilter.Trim().ToLower()));
            }
            if (userContext.IsPublicUser)
            {
                var ids = new List<int>();
                // The four organization-related types all read authorized ids for OrganizationLot,
                // and only Scientist reads ScientistLot. Any other type, or no type, leaves the
                // list empty, so the predicate added below then matches no lot.
                switch (filter.LotType)
                {
                    case LotType.ScientificOrganization:
                        ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot)).ToList();
                        break;
                    case LotType.FinancingOrganization:
                        ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot)).ToList();
                        break;
                    case LotType.FinancedOrganization:
                        ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot)).ToList();
                        break;
                    case LotType.FinancedPerson:
                        ids = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot)).ToList();
                        break;
                    case LotType.Scientist:
                        ids = lotUserService.GetAuthorizedLotIds(typeof(ScientistLot)).ToList();
                        break;
                }
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }
            // Ordering by name before paging keeps the same items on the same page from one
            // request to the next.
            res = res.AsQueryable()
                .Where(predicate)
                .OrderBy(e => e.Name);

            // TotalCount is taken before Skip and Take. With 25 matches, Offset 10 and Limit 10,
            // the response holds items 11 to 20 and a TotalCount of 25.
            return Ok(new SearchResultDto<CommitIntermediate2>
            {
                TotalCount = res.Count(),
                Result = res.Skip(filter.Offset).Take(filter.Limit).ToList()
            });
        }

        /// <summary>
        /// Adds an optional lot type to the shared nomenclature filter, which supplies the
        /// TextFilter, Offset and Limit used above.
        /// </summary>
        public class GroupModificationLotNomenclatureFilter : NomenclatureFilter
        {
            public LotType? LotType { get; set; }
        }
    }
}
