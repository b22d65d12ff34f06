/*
 * Offers HTTP endpoints, for authorized callers only, that list the users allowed on a lot, list
 * the organization lots the caller may reach, and check the caller's access to a set of
 * organization lots. The list endpoints hand off to LotUserService and turn its results into
 * lists. The POST endpoint hands off to PermissionVerificator, which reports a denial through the
 * domain validator rather than by returning false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using LanriZa.Portal.Models;
using LanriZa.OrganizationModule;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.AuthorizedRepresentative;

namespace LanriZa.Infrastructure.Permissions
{
    [Authorize]
    [RoutePrefix("api/permissionVerificator")]
    public class PermissionVerificatorController : ApiController
    {
        private readonly PermissionVerificator permissionVerificator;
        private readonly LotUserService lotUserService;
        public PermissionVerificatorController(PermissionVerificator permissionVerificator, LotUserService lotUserService)
        {
            this.permissionVerificator = permissionVerificator;
            this.lotUserService = lotUserService;
        }

        [HttpGet]
        [Route("getPermittedUsers/{lotType:int}/{lotId:int}")]
        public List<int> GetUserLots(LotType lotType, int lotId)
        {
            // The route gives the lot type as an integer that binds to LotType, and GetLotType
            // turns it into the lot class type that LotUserService expects.
            return lotUserService.GetAuthorizedUserIds(lotType.GetLotType(), lotId).ToList();
        }

        [HttpGet]
        [Route("organizationLots")]
        public List<int> GetPermittedLots()
        {
            return lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot)).ToList();
        }

		[HttpPost]
		[Route]
	    public IHttpActionResult Verify(PermissionVerificationDto verificationDto)
	    {
		    // Only public users are checked, and the whole list goes to LotUserService at once;
		    // for internal users nothing is checked and Ok is returned.
		    permissionVerificator.VerifyOrganizationLotAccess(verificationDto.LotIds);
			return Ok();
	    }

		public class PermissionVerificationDto
	    {
			public List<int> LotIds { get; set; }
		}

        [HttpGet]
        [Route("organizationLotWithParent")]
        public List<int> GetPermittedOrganizationLotWithParent()
        {
            return lotUserService.GetPermitedInstitutionsWithParent().ToList();
        }
    }
}
