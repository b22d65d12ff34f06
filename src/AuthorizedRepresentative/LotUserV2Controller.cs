/*
 * Lets internal users see and change which users are linked to which lots for each lot kind, and
 * pick lots and users from searchable lists. Every action checks a read or edit right first.
 * Database actions then open their own connection to the main database and run SQL text from
 * QueryTemplates, with the lot kind turned into a name by GetLotName. Display names come from the
 * separate EMS context: lot queries return user ids, and the EMS users supply the names. Linking
 * checks the user's existing lots of the same kind before inserting, while unlinking deletes
 * straight away.
 */
using AbInfrastructure.EntityData;
using Dapper;
using Newtonsoft.Json;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using System;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;

namespace LanriZa.AuthorizedRepresentative
{
    [RoutePrefix("api/LotUser")]
    public class LotUserV2Controller : ApiController
    {
        private readonly IDbContext context;
        private readonly EmsDbContext emsContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly DomainValidator validator;

        public LotUserV2Controller(
            RisDbContext context,
            EmsDbContext emsContext,
            PermissionVerificator permissionVerificator,
            DomainValidator validator)
        {
            this.context = context;
            this.emsContext = emsContext;
            this.permissionVerificator = permissionVerificator;
            this.validator = validator;
        }

        [HttpGet]
        [Route("User/{userId:int}")]
        public IHttpActionResult GetUserLots(int userId)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            // The connection stays open for all six queries and is disposed when the block ends.
            // Dapper's Query buffers its rows by default, so the results are read before disposal.
            using (var con = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                con.Open();

                // Each property of the anonymous object becomes a key of the JSON response, one
                // list per lot kind. Complex passes the SQL empty-string literal as its second
                // template argument, while every other kind passes b.Uic.
                return Ok(new
                {
                    Organization = con.Query<LotUserDto>(QueryTemplates.USER_LOTS("Organization", "b.Uic", userId)),
                    FinancingOrganization = con.Query<LotUserDto>(QueryTemplates.USER_LOTS("FinancingOrganization", "b.Uic", userId)),
                    FinancedOrganization = con.Query<LotUserDto>(QueryTemplates.USER_LOTS("FinancedOrganization", "b.Uic", userId)),
                    FinancedPerson = con.Query<LotUserDto>(QueryTemplates.USER_LOTS("FinancedPerson", "b.Uic", userId)),
                    Scientist = con.Query<LotUserDto>(QueryTemplates.USER_LOTS("Scientist", "b.Uic", userId)),
                    Complex = con.Query<LotUserDto>(QueryTemplates.USER_LOTS("Complex", "''", userId))
                });
            }
        }

        [HttpGet]
        [Route("Lot/{lotId:int}")]
        public IHttpActionResult GetLotUsers(int lotId, LotType lotType)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            using (var con = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                con.Open();

                // The lot type comes from the query string, not the route. The lot id is sent as
                // the @lotId parameter of the template's query.
                var userIds = con.Query<int>(QueryTemplates.LOT_USERS(lotType.GetLotName()), new { lotId }).ToList();
                // The id list becomes an IN filter on the EMS users, and each name is shown as
                // "username (full name)", for example "user1 (Full Name)".
                return Ok(emsContext.Users.Where(e => userIds.Contains(e.Id)).Select(e => new {UserId = e.Id, Name = e.Username + " (" + e.Fullname + ")"}).ToList());
            }
        }

        [HttpPost]
        [Route("link")]
        public IHttpActionResult LinkLotUser(LotUserLinkDto model)
        {
            // Editing links needs the edit right, not the read right.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            using (var con = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                con.Open();

                // The user's current lots of the same kind are loaded, and an existing pair is
                // reported through the validator with the relationship error code before any
                // insert is attempted.
                if (con.Query<LotUserDto>(QueryTemplates.USER_LOTS(model.LotType.GetLotName(), "''", model.UserId)).Any(e => e.LotId == model.LotId))
                {
                    validator.ThrowErrorMessage(SystemErrorCode.AuthorizedRepresentative_UserAndLotAreInRelationship);
                }

                // Dapper binds the model's UserId, LotId and LotType properties to the matching
                // parameters in the insert text.
                con.Execute(QueryTemplates.INSERT_LOT_USER(model.LotType.GetLotName()), model);
                return Ok();
            }
        }

        [HttpPost]
        [Route("unlink")]
        public IHttpActionResult UnlinkLotUser(LotUserLinkDto model)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");

            using (var con = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                con.Open();

                // Unlike linking, no existence check runs before this delete.
                con.Execute(QueryTemplates.DELETE_LOT_USER(model.LotType.GetLotName()), model);
                return Ok();
            }
        }
     
        [HttpGet]
        [Route("NomenclatureSelect/Lot")]
        public IHttpActionResult NomenclatureSelectLot(LotType lotType,
            string textFilter = "",
            int limit = 10,
            int offset = 0,
            int? organizationParentId = null)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            using (var con = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                con.Open();

                var searchCondition = string.Empty;
                // Only ScientificOrganization gets an extra condition. With no parent id only
                // top-level lots are listed; with a parent id of 42 the text becomes " and
                // b.OrganizationLotId = 42", listing that parent's child lots.
                if (!organizationParentId.HasValue && lotType == LotType.ScientificOrganization)
                {
                    searchCondition += $" and b.OrganizationLotId is null";
                }
                else if(organizationParentId.HasValue && lotType == LotType.ScientificOrganization)
                {
                    searchCondition += $" and b.OrganizationLotId = {organizationParentId.Value}";
                }

                // Without a result type Dapper returns dynamic rows, so the response keeps
                // whatever columns the template selects.
                var res = con.Query(QueryTemplates.NOMENCLATURE_SELECT_LOT(lotType.GetLotName(), textFilter, limit, offset, searchCondition));
                return Ok(res);
            }
        }
     
        [HttpGet]
        [Route("NomenclatureSelect/User")]
        public IHttpActionResult NomenclatureSelectUser(string textFilter = "",
            int limit = 10,
            int offset = 0)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#read");

            // Users are sorted by full name before Skip and Take so offset and limit page through
            // one stable order.
            return Ok(emsContext.Users.Where(e => e.Fullname.Contains(textFilter)).OrderBy(e => e.Fullname).Skip(offset).Take(limit).Select(e => new {UserId = e.Id, Name = e.Username + " (" + e.Fullname + ")"}).ToList());
        }
    }

    /// <summary>
    /// Row shape that Dapper fills by column name from the USER_LOTS queries.
    /// </summary>
    public class LotUserDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int LotId { get; set; }
        public int CommitId { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// Request body for link and unlink, also passed whole as the SQL parameter object.
    /// </summary>
    public class LotUserLinkDto
    {
        public int UserId { get; set; }
        public int LotId { get; set; }
        public LotType LotType { get; set; }
    }
}
