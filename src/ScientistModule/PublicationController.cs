/*
 * Serves the publication parts of scientist commits and guards changes to publications that the
 * publication service reports as selected. Reads check registerRnd#read, then list a commit's
 * publications with the newest year first. Updating and starting a modification are refused for a
 * selected part only when the caller is a public user, while erasing a selected part is refused
 * for every user. Each guard runs before the inherited action, so a refused request reaches none
 * of it.
 */
using System.Linq;
using System.Web.Http;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Lots.ScientistModule;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/Publication")]
    public class PublicationController : AuthorizedPartController<ScientistLot, ScientistCommit, PublicationPart, Publication>
    {
        private readonly DomainValidator domainValidator;
        private readonly ScientistPublicationService publicationService;
        private readonly UserContext userContext;

        public PublicationController(RisDbContext context,
            DomainValidator domainValidator,
            PermissionVerificator permissionVerificator,
            ScientistPublicationService publicationService,
            ActionWorkflowService actionWorkflowService,
            UserContext userContext)
            : base(context, permissionVerificator, actionWorkflowService)
        {
            this.domainValidator = domainValidator;
            this.publicationService = publicationService;
            this.userContext = userContext;
        }

        public override IHttpActionResult Get(int commitId)
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);

            // Sorting is by year descending with Id as the tie-break: 2020 (Id 5), 2020 (Id 9) and
            // 2018 (Id 3) come out in the order 9, 5, 3.
            var result = new PublicationPart().GetAggregateRootIncludes(context)
                .Where(e => e.CommitId == commitId)
                .OrderByDescending(e => e.Entity.Year).ThenByDescending(e => e.Entity.Id).ToList();
            if (result == null) return Ok<object>(null);
            // Runs the per-entity hook on each publication before the list is returned.
            foreach (var publicationPart in result)
            {
                GetCustomLogic(publicationPart.Entity);
            }
            return Ok(result);
        }

        public override IHttpActionResult PutEntity(int partId, Publication entity)
        {
            // Non-public users may still edit a selected publication; only public users are
            // stopped here.
            if (userContext.IsPublicUser && publicationService.HasSelectedPublication(partId))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Publication_DeleteIsUnavailableRightNow);
            }
            return base.PutEntity(partId, entity);
        }

        public override IHttpActionResult StartModification(int id)
        {
            if (userContext.IsPublicUser && publicationService.HasSelectedPublication(id))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Publication_DeleteIsUnavailableRightNow);
            }
            return base.StartModification(id);
        }

        public override IHttpActionResult Erase(int id)
        {
            // Unlike the two checks above, this one ignores the user type, so no one can erase a
            // selected publication.
            if (publicationService.HasSelectedPublication(id))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Publication_DeleteIsUnavailableRightNow);
            }
            return base.Erase(id);
        }
    }
}
