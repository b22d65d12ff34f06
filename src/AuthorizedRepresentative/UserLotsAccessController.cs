/*
 * Answers a GET on api/RepresentativeLotsAccess with one flag per lot kind, showing whether the
 * current user holds any permission on lots of that kind. The user is checked first, and a user
 * who fails the check gets an exception before any permission lookup runs. Each flag then comes
 * from its own LotUserService.HasAnyLotPermission call, given that lot's type.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using LanriZa.ScientistModule;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa.AuthorizedRepresentative
{
    [RoutePrefix("api/RepresentativeLotsAccess")]
    public class UserLotsAccessController : ApiController
    {
        private readonly UserContext userContext;
        private readonly LotUserService lotUserService;

        /// <summary>
        /// Stores the supplied user context and lot service for Get to use.
        /// </summary>
        public UserLotsAccessController(
            UserContext userContext,
            LotUserService lotUserService)
        {
            this.userContext = userContext;
            this.lotUserService = lotUserService;
        }

        [Route("")]
        public RepresentativeAccessDto Get()
        {
            // Throws only when the user is neither public nor has rasOfficialUser in UserType, so
            // either condition alone lets the call pass.
            if (!userContext.IsPublicUser && !userContext.UserType.Contains("rasOfficialUser"))
            {
                throw new Exception("User not authorized representative");
            }

            // Makes six independent lookups, one per lot type, so adding a lot kind needs a new
            // property both here and in RepresentativeAccessDto.
            return new RepresentativeAccessDto
            {
                OrganizationLots = lotUserService.HasAnyLotPermission(typeof(OrganizationLot)),
                ScientistLots = lotUserService.HasAnyLotPermission(typeof(ScientistLot)),
                FinancingOrganizationLots = lotUserService.HasAnyLotPermission(typeof(FinancingOrganizationLot)),
                FinancedPersonLots = lotUserService.HasAnyLotPermission(typeof(FinancedPersonLot)),
                FinancedOrganizationLots = lotUserService.HasAnyLotPermission(typeof(FinancedOrganizationLot)),
                ComplexLots = lotUserService.HasAnyLotPermission(typeof(ComplexLot))
            };
        }
    }
}
