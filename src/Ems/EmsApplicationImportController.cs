/*
 * Exposes one POST endpoint that imports an initial application lot. It first rejects a DocId that
 * is already linked to an application case. It then picks a lot type from the incoming data and
 * passes that type, the current user's id and the request to the EMS service for creation. If no
 * case matches, it returns an empty success response.
 */
using LanriZa.Ems.Dtos;
using LanriZa.Ems.Enums;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using System.Linq;
using System.Web.Http;

namespace LanriZa.Ems
{
    /// <summary>
    /// The empty Route on Post makes the action answer at this prefix itself.
    /// </summary>
    [RoutePrefix("api/EmsApplication/Import")]
    public class EmsApplicationImportController : ApiController
    {
        private readonly RisDbContext context;
        private readonly UserContext userContext;
        private readonly EmsService emsService;
        private readonly DomainValidator domainValidator;

        public EmsApplicationImportController(RisDbContext context, UserContext userContext, EmsService emsService, DomainValidator domainValidator)
        {
            this.context = context;
            this.userContext = userContext;
            this.emsService = emsService;
            this.domainValidator = domainValidator;
        }

        [HttpPost]
        [Route("")]
        public IHttpActionResult Post(InitialImportLot initialImport)
        {
            // SingleOrDefault throws if more than one link shares the DocId, so zero or one
            // existing link is expected.
            var applicationCase = this.context.ApplicationCaseLinks
                .SingleOrDefault(t => t.DocId == initialImport.DocId);
            if (applicationCase != null)
            {
                this.domainValidator.ThrowErrorMessage(SystemErrorCode.System_Ems_CannotInsertDuplicateDoc);
            }

            // Legal-entity types are checked before Scientist, so when both basic sections are
            // set, an organization type wins. The null-conditional lets a missing LegalEntityBasic
            // fall through to the next check.
            if (initialImport.LegalEntityBasic?.LotType == LotTypeEnum.Organization)
            {
                var result = this.emsService.CreateApplicationDetails(initialImport, this.userContext.UserId, LotTypeEnum.Organization, Request);
                return Ok(result);
            }
            else if (initialImport.LegalEntityBasic?.LotType == LotTypeEnum.FinancedOrganization)
            {
                var result = this.emsService.CreateApplicationDetails(initialImport, this.userContext.UserId, LotTypeEnum.FinancedOrganization, Request);
                return Ok(result);
            }
            else if (initialImport.LegalEntityBasic?.LotType == LotTypeEnum.FinancingOrganization)
            {
                var result = this.emsService.CreateApplicationDetails(initialImport, this.userContext.UserId, LotTypeEnum.FinancingOrganization, Request);
                return Ok(result);
            }
            else if (initialImport.PersonBasic?.LotType == LotTypeEnum.Scientist)
            {
                var result = this.emsService.CreateApplicationDetails(initialImport, this.userContext.UserId, LotTypeEnum.Scientist, Request);
                return Ok(result);
            }
            else if (initialImport.AuthorizedRepresentatives.Count() > 0 && initialImport.LegalEntityBasic == null && initialImport.PersonBasic == null)
            {
                var result = this.emsService.CreateApplicationDetails(initialImport, this.userContext.UserId, null, Request);
                return Ok(result);
            }

            // Reached when nothing matched, for example a PersonBasic whose type is not Scientist.
            // Nothing is created and the response has no body.
            return Ok();
        }
    }
}
