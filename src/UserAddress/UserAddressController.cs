/*
 * Stores and edits user addresses through three authorized endpoints: create, read by user id, and
 * update by user id. Each action first checks the registerRnd#edit permission for an internal user
 * and then works directly on the shared database context. Reads and updates look up the address by
 * UserId and expect at most one address per user.
 */
namespace LanriZa.UserAddress
{
    using LanriZa.Infrastructure.Permissions;
    using System.Linq;
    using System.Web.Http;

    [RoutePrefix("api/userAddress")]
    [Authorize]
    public class UserAddressController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;

        public UserAddressController(RisDbContext context, PermissionVerificator permissionVerificator)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
        }

        [Route("")]
        public IHttpActionResult Post(UserAddress userAddress)
        {
            // The check runs before any database work; the posted object is added as-is, so its
            // UserId decides which user owns the address.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            this.context.UserAddresses.Add(userAddress);

            this.context.SaveChanges();

            return this.Ok(userAddress);
        }

        [HttpGet, Route("{userId:int}")]
        public IHttpActionResult GetAddress(int userId)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Returns 200 with a null body when the user has no address; SingleOrDefault throws if
            // the user has more than one.
            var address = this.context.Set<UserAddress>().SingleOrDefault(t => t.UserId == userId);

            return this.Ok(address);
        }

        [HttpPut, Route("{userId:int}")]
        public IHttpActionResult UpdateAddress(int userId, UserAddress userAddress)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            // Single throws when no address exists, so an update needs an earlier Post. Only the
            // six contact fields below are copied, and UserId stays unchanged.
            var address = this.context.Set<UserAddress>().Single(t => t.UserId == userId);

            address.Phone = userAddress.Phone;
            address.PostCode = userAddress.PostCode;
            address.Uin = userAddress.Uin;
            address.Address = userAddress.Address;
            address.City = userAddress.City;
            address.Fax = userAddress.Fax;
            this.context.SaveChanges();

            // The response echoes the submitted object, not the stored entity.
            return this.Ok(userAddress);
        }
    }
}
