/*
 * Web API controller for the accredited research area parts of an organization commit, built on
 * the generic authorized part controller. Reads check the read permission for the commit and
 * return its parts sorted by research area code. Write actions first check the edit permission or
 * the "rndSpecialityUser" user type, then run their own checks, and only then hand over to the
 * base implementation. Post and PutEntity reject a missing or repeated research area within one
 * commit. Erase refuses while any speciality in this commit, or in commits of related lots, still
 * uses the area.
 */
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Lots.OrganizationModule.Models;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationAccreditedResearchArea")]
    public class OrganizationAccreditedResearchAreaController : AuthorizedPartController<OrganizationLot, OrganizationCommit, OrganizationAccreditedResearchAreaPart, OrganizationAccreditedResearchArea>
    {
        private readonly DomainValidator domainValidator;
        /// <summary>
        /// Same context instance that is passed to the base class, kept here for typed access to
        /// its DbSets.
        /// </summary>
        private readonly RisDbContext risContext;

        public OrganizationAccreditedResearchAreaController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator domainValidator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
            this.domainValidator = domainValidator;
            risContext = context;
        }

        public override IHttpActionResult Get(int commitId) 
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);
            // Parts are filtered to this commit and sorted by the research area's CodeNumber, then
            // each entity goes through GetCustomLogic before the list is returned.
            var result = new OrganizationAccreditedResearchAreaPart().GetAggregateRootIncludes(context).Where(e => e.CommitId == commitId).OrderBy(e => e.Entity.ResearchArea.CodeNumber).ToList();    

            if (result != null)
            {
                foreach (var partRoot in result)
                    GetCustomLogic(partRoot.Entity);
                return Ok(result);
            }
            else
                return Ok<object>(null);
        }

        public override IHttpActionResult Post(int commitId, OrganizationAccreditedResearchArea entity)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            // No partId is passed, so any existing part in this commit with the same research area
            // makes the call fail before CreateDate is set or anything is saved.
            ValidateUniqueResearchAreaForUniversity(commitId, entity.ResearchAreaId);

            entity.CreateDate = DateTime.Now;
            return base.Post(commitId, entity);
        }

        public override IHttpActionResult PutEntity(int partId, OrganizationAccreditedResearchArea entity)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            // The commit is taken from the stored part rather than from the request, and Single
            // throws if no part has this id.
            var commitId = risContext.OrganizationAccreditedResearchAreaParts.Single(e => e.Id == partId).CommitId;
            // Passing partId excludes this part from the duplicate search, so saving a part again
            // with its current area still passes.
            ValidateUniqueResearchAreaForUniversity(commitId, entity.ResearchAreaId, partId);
            entity.ModifyDate = DateTime.Now;
            return base.PutEntity(partId, entity);
        }

        public override IHttpActionResult StartModification(int id)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            return base.StartModification(id);
        }

        public override IHttpActionResult CancelModification(int id)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            return base.CancelModification(id);
        }

        public override IHttpActionResult Erase(int id)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            // The part is loaded with its entity because the checks below compare its
            // ResearchAreaId.
            var accreditedReasearchAreaPart = risContext.OrganizationAccreditedResearchAreaParts.Include(e => e.Entity).Single(e => e.Id == id);
            var organizationCommit = risContext.OrganizationCommits.Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity)).Single(e => e.Id == accreditedReasearchAreaPart.CommitId);
            // First check: a speciality in the same commit still refers to this research area.
            if (organizationCommit.OrganizationSpecialityParts.Any(e => e.Entity.ResearchAreaId == accreditedReasearchAreaPart.Entity.ResearchAreaId))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.AccreditedResearchArea_IsSelectedInSpeciality);
            }

            // Second level: commits in Editing, Waiting or Archived state whose basic part's
            // OrganizationLotId equals this commit's LotId, together with their speciality parts.
            var waitingLists = risContext.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity).Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity)).Where(e => (e.State == CommitState.Editing || e.State == CommitState.Waiting || CommitState.Archived == e.State) && e.OrganizationBasicPart.Entity.OrganizationLotId == organizationCommit.LotId).ToList();
            if (waitingLists.Any(e => e.OrganizationSpecialityParts.Any(s => s.Entity.ResearchAreaId == accreditedReasearchAreaPart.Entity.ResearchAreaId)))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.AccreditedResearchArea_IsSelectedInSpeciality);
            }

            // Third level: the same lookup is repeated with each of those commits' own LotId, and
            // any matching speciality there also blocks the erase.
            foreach (var faculty in waitingLists)
            {
                if (risContext.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity).Where(e => (e.State == CommitState.Editing || e.State == CommitState.Waiting || CommitState.Archived == e.State) && e.OrganizationBasicPart.Entity.OrganizationLotId == faculty.LotId).ToList().Any(e => e.OrganizationSpecialityParts.Any(s => s.Entity.ResearchAreaId == accreditedReasearchAreaPart.Entity.ResearchAreaId)))
                {
                    domainValidator.ThrowErrorMessage(SystemErrorCode.AccreditedResearchArea_IsSelectedInSpeciality);
                }
            }

            // Reached only when none of the checks above threw.
            return base.Erase(id);
        }

        /// <summary>
        /// Null, zero or negative ids and duplicates all raise one error code. For example, if part
        /// 10 in commit 3 holds area 7, a Post of area 7 to commit 3 fails, while a PutEntity of
        /// part 10 with area 7 passes.
        /// </summary>
        private void ValidateUniqueResearchAreaForUniversity(int commitId, int? researchAreaId, int? partId = null)
        {
            if (researchAreaId == null || researchAreaId <= 0 || risContext.OrganizationAccreditedResearchAreaParts.Any(e => e.Entity.ResearchAreaId == researchAreaId && e.CommitId == commitId && (partId.HasValue ? e.Id != partId : true)))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.AccreditedResearchArea_SelectedOrMissingResearchArea);
            }
        }
    }
}
