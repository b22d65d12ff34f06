/*
 * Web API controller with two endpoints. One fetches an application and its document from the EMS
 * service by id. The other returns a filtered, paged list of application case links, each enriched
 * with a document type and, when it has a commit, the name of its lot's basic part. The controller
 * is stateless apart from its injected collaborators.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.Ems.Dtos;
using LanriZa.Ems.Enums;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ScientistModule;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa.Ems
{
    /// <summary>
    /// Every action requires an authenticated caller, and all routes sit under api/EmsApplication.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/EmsApplication")]
    public class EmsApplicationController : ApiController
    {
        private readonly RisDbContext context;
        private readonly UserContext userContext;
        private readonly EmsService emsService;
        private readonly DomainValidator domainValidator;
        private readonly PermissionVerificator permissionVerificator;

        /// <summary>
        /// All collaborators come in through the constructor, so the dependency-injection container
        /// must be able to supply each of them.
        /// </summary>
        public EmsApplicationController(RisDbContext context, UserContext userContext, EmsService emsService, DomainValidator domainValidator, PermissionVerificator permissionVerificator)
        {
            this.context = context;
            this.userContext = userContext;
            this.emsService = emsService;
            this.domainValidator = domainValidator;
            this.permissionVerificator = permissionVerificator;
        }

        [Route("fromEms/{id:int}")]
        public IHttpActionResult GetFromEms(int id)
        {
            // The application and the document are both requested before any check, so the
            // document call still runs when the application comes back null.
            var app = emsService.GetApplicationFromEms(id, Request);
            var doc = emsService.GetDocFromEms(id, Request);

            // Only a missing application triggers the domain error; a null document is returned to
            // the caller as is.
            if (app == null)
            {
                this.domainValidator.ThrowErrorMessage(SystemErrorCode.System_Ems_CannotGetElectronicDocument);
            }

            return Ok(new
            {
                EmsApp = app,
                EmsDoc = doc
            });
        }

        [HttpPost]
        [Route("Filtered")]
        public IHttpActionResult GetFiltered(EmsApplicationFilterDto filter)
        {
            // The permission check runs before any query, so a caller who is not an internal user
            // gets no data or count.
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            // The predicate starts as match-all, and each present filter is ANDed onto it, so an
            // empty filter returns every link.
            var predicate = PredicateBuilder.True<ApplicationCaseLink>();

            if (filter.lotId.HasValue)
            {
                // A link matches when at least one of its users has that LotId.
                predicate = predicate.And(t => t.ApplicationCaseLinkUsers.Any(a => a.LotId == filter.lotId));
            }

            // A LotType of 0 means no type filter.
            if (filter.LotType != 0)
            {
                predicate = predicate.And(t => t.LotType == filter.LotType);
            }

            var query = this.context.ApplicationCaseLinks
                .Include(t => t.ApplicationCaseLinkUsers)
                .Where(predicate);

            // The count runs on the filtered query before paging, so totalCount covers all
            // matches, not just the returned page.
            var totalCount = query
                .Count();

            // Newest first by Id; for example, Offset 20 and Limit 10 return the 21st to 30th
            // matches. AsNoTracking keeps the context from tracking the values assigned in the
            // loop below.
            var requests = query
                .OrderByDescending(e => e.Id)
                .Skip(filter.Offset)
                .Take(filter.Limit)
                .AsNoTracking()
                .ToList();

            // Each returned item costs one GetDocType call and, when it has a commit, one extra
            // database query.
            foreach (var item in requests)
            {
                item.DocType = this.emsService.GetDocType(item.DocId);

                if (item.CommitId.HasValue)
                {
                    // The commit table is chosen by LotType; any other type leaves LotInformation
                    // unset. First throws if no commit has the item's CommitId.
                    if (item.LotType == LotTypeEnum.Scientist)
                    {
                        item.LotInformation = this.context.ScientistCommits
                            .Include(t => t.ScientistBasicPart.Entity)
                            .Where(a => a.Id == item.CommitId)
                            .Select(s => new LotInformation() { CommitId = s.Id, BasicPartName = s.ScientistBasicPart.Entity.Name })
                            .First();
                    }
                    else if (item.LotType == LotTypeEnum.Organization)
                    {
                        item.LotInformation = this.context.OrganizationCommits
                            .Include(t => t.OrganizationBasicPart.Entity)
                            .Where(a => a.Id == item.CommitId)
                            .Select(s => new LotInformation() { CommitId = s.Id, BasicPartName = s.OrganizationBasicPart.Entity.Name })
                            .First();
                    }
                    else if (item.LotType == LotTypeEnum.FinancedOrganization)
                    {
                        item.LotInformation = this.context.FinancedOrganizationCommits
                            .Include(t => t.FinancedOrganizationBasicPart.Entity)
                            .Where(a => a.Id == item.CommitId)
                            .Select(s => new LotInformation() { CommitId = s.Id, BasicPartName = s.FinancedOrganizationBasicPart.Entity.Name })
                            .First();
                    }
                    else if (item.LotType == LotTypeEnum.FinancingOrganization)
                    {
                        item.LotInformation = this.context.FinancingOrganizationCommits
                            .Include(t => t.FinancingOrganizationBasicPart.Entity)
                            .Where(a => a.Id == item.CommitId)
                            .Select(s => new LotInformation() { CommitId = s.Id, BasicPartName = s.FinancingOrganizationBasicPart.Entity.Name })
                            .First();
                    }
                    else if (item.LotType == LotTypeEnum.Complex)
                    {
                        item.LotInformation = this.context.ComplexCommits
                            .Include(t => t.ComplexBasicPart.Entity)
                            .Where(a => a.Id == item.CommitId)
                            .Select(s => new LotInformation() { CommitId = s.Id, BasicPartName = s.ComplexBasicPart.Entity.Name })
                            .First();
                    }
                }
            }

            // The result is an anonymous object holding the total match count and the current
            // page.
            var result = new
            {
                totalCount = totalCount,
                requests = requests
            };

            return Ok(result);
        }
    }
}
