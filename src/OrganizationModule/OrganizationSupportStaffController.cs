/*
 * Serves support-staff parts of an organization commit, one part per year. Get checks read
 * permission, then returns the commit's parts newest year first, each passed through
 * GetCustomLogic. Post and PutEntity first load every sibling part of the commit. If the year is
 * already taken, they call domainValidator with Lot_UniqueField, and only then hand off to the
 * base controller.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Http;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Application.Interfaces;
using System.ComponentModel.DataAnnotations;
using AbInfrastructure.Register;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationSupportStaff")]
    public class OrganizationSupportStaffController: AuthorizedPartController<OrganizationLot, OrganizationCommit, OrganizationSupportStaffPart, OrganizationSupportStaff>
    {
        private readonly DomainValidator domainValidator;
        public OrganizationSupportStaffController(
            RisDbContext context, 
            PermissionVerificator permissionVerificator, 
            ActionWorkflowService actionWorkflowService, 
            DomainValidator domainValidator
            ) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.domainValidator = domainValidator;
        }
        public override IHttpActionResult Get(int commitId)
        {
            // Permission is verified before any data is queried.
            VerifyPermissionByCommit("registerRnd#read", commitId);
            // A fresh part instance is used only to build the aggregate-root query with its
            // includes; sorting by Entity.Year descending puts the newest year first.
            var parts = new OrganizationSupportStaffPart()
                .GetAggregateRootIncludes(context)
                .Where(e => e.CommitId == commitId)
                .OrderByDescending(e => e.Entity.Year)
                .ToList();
            if (parts != null)
            {
                // The custom logic runs on every entity before the list is returned.
                foreach (var part in parts)
                {
                    GetCustomLogic(part.Entity);
                }
                return Ok(parts);
            }

            return Ok<object>(null);
        }

        public override IHttpActionResult Post(
            int commitId, 
            OrganizationSupportStaff entity
            )
        {
            // Parts are loaded with their entities, so Year can be compared in memory; Single
            // throws if the commit id does not exist.
            var commit = context
                .Set<OrganizationCommit>()
                .Include(e => e.OrganizationSupportStaffParts
                    .Select(s => s.Entity)
                )
                .Single(e => e.Id == commitId);

            // On create, any existing part with the same Year counts as a clash.
            var isUniqField = commit.OrganizationSupportStaffParts
                .Any(s => s.Entity.Year == entity.Year);

            // The check comes before base.Post, so the duplicate is reported before the base
            // controller handles the entity.
            if (isUniqField) domainValidator.ThrowErrorMessage(SystemErrorCode.Lot_UniqueField);

            return base.Post(commitId, entity);
        }

        public override IHttpActionResult PutEntity(
            int partId, 
            OrganizationSupportStaff entity
            )
        {
            // Single throws unless exactly one part matches the id, holds this entity, and is
            // still in the Created state, so only Created parts get past this line.
            var savedPart = context
                .Set<OrganizationSupportStaffPart>()
                .Single(s => s.Id == partId && s.Entity.Id == entity.Id && s.State == PartState.Created
                );

            // This fetches every part of the same commit, including the one being edited.
            var savedParts = context.Set<OrganizationCommit>()
                .Include(e => e.OrganizationSupportStaffParts
                    .Select(s => s.Entity)
                 )
                .Single(e => e.Id == savedPart.CommitId)
                .OrganizationSupportStaffParts;


            // A clash needs another part with the new year and a changed year on the edited part.
            // For example, the edited part has year 3 and a sibling has year 5. Changing it to 5
            // makes Any true and 3 differs from 5, so it is rejected. Keeping 3 matches its own
            // year, so it passes.
            var isUniqField = savedParts
                .Any(s => s.Entity.Year == entity.Year)
                && savedParts.Single(s => s.Id == partId).Entity.Year != entity.Year;

            if (isUniqField) domainValidator.ThrowErrorMessage(SystemErrorCode.Lot_UniqueField);

            // The base controller performs the actual update after the uniqueness check.
            return base.PutEntity(partId, entity);
        }
    }
}
