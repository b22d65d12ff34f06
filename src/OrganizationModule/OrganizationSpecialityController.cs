/*
 * Web API controller for the speciality parts of an organization commit, built on the generic
 * authorized part controller. Reads return a commit's parts sorted by name, either all of them or
 * split into doctoral and other qualifications. Post and PutEntity require at least one language
 * and a LanguageId on every language. CancelModification removes an unverified Speciality that no
 * other part in the commit uses, then defers to the base class. Erase first asks a separate
 * PostgreSQL database, reached through Dapper, whether the part's initial id is still referenced
 * there.
 */
using System;
using AbInfrastructure.Register;
using System.Web.Http;
using System.Linq;
using LanriZa.Infrastructure.RegisterServices;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using Dapper;
using Npgsql;
using LanriZa.Lots.OrganizationModule.Models;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.Configuration;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/OrganizationCommit/OrganizationSpeciality")]
    public class OrganizationSpecialityController : AuthorizedPartController<OrganizationLot, OrganizationCommit, OrganizationSpecialityPart, OrganizationSpeciality>
    {
        private readonly DomainValidator domainValidator;
        private readonly RisDbContext risContext;


        public OrganizationSpecialityController(RisDbContext context, PermissionVerificator permissionVerificator, DomainValidator domainValidator, ActionWorkflowService actionWorkflowService)
            : base(context, permissionVerificator, actionWorkflowService)
        {
            this.domainValidator = domainValidator;
            this.risContext = context;
        }

        [Route("{commitId:int}/byQualification")]
        public IHttpActionResult GetByQualification(int commitId, string edQualification)
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);

            // With "doctor", only parts whose qualification alias is "doctor" are returned. With
            // any other value, including null, the result holds the parts whose alias differs from
            // "doctor" plus those with no qualification at all.
            var result = new OrganizationSpecialityPart().GetAggregateRootIncludes(context).Where(e => e.CommitId == commitId && (edQualification == "doctor" ? e.Entity.EducationalQualification.Alias == edQualification : (e.Entity.EducationalQualification.Alias != "doctor" || e.Entity.EducationalQualificationId == null))).OrderBy(e => e.Entity.Name).ToList();

            if (result != null)
            {
                foreach (var partRoot in result)
                    GetCustomLogic(partRoot.Entity);
                return Ok(result);
            }
            else
                return Ok<object>(null);
        }

        public override IHttpActionResult Post(int commitId, OrganizationSpeciality entity)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            // The empty list is checked first, so a speciality with no languages reports
            // NoLanguage rather than NotNullLanguage.
            if (!entity.OrganizationSpecialityLanguages.Any())
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.OrganizationSpeciality_NoLanguage);
            }

            // A language entry without a LanguageId is rejected even when other entries are valid.
            if (entity.OrganizationSpecialityLanguages.Any(e => !e.LanguageId.HasValue))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.OrganizationSpeciality_NotNullLanguage);
            }

            entity.CreateDate = DateTime.Now;
            return base.Post(commitId, entity);
        }

        public override IHttpActionResult Get(int commitId) 
        {
            VerifyPermissionByCommit("registerRnd#read", commitId);
            var result = new OrganizationSpecialityPart().GetAggregateRootIncludes(context).Where(e => e.CommitId == commitId).OrderBy(e => e.Entity.Name).ToList(); 

            if (result != null)
            {
                foreach (var partRoot in result)
                    GetCustomLogic(partRoot.Entity);
                return Ok(result);
            }
            else
                return Ok<object>(null);
        }

        public override IHttpActionResult PutEntity(int partId, OrganizationSpeciality entity)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            // Same two language rules as Post, checked before ModifyDate is set.
            if (!entity.OrganizationSpecialityLanguages.Any())
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.OrganizationSpeciality_NoLanguage);
            }

            if (entity.OrganizationSpecialityLanguages.Any(e => !e.LanguageId.HasValue))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.OrganizationSpeciality_NotNullLanguage);
            }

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
            // The part and its Speciality are loaded tracked so that clearing the link below is
            // part of the context's changes.
            var specialityPart = risContext.OrganizationSpecialityParts.Include(e => e.Entity.Speciality).Single(e => e.Id == id);
            // The commit is loaded with AsNoTracking, only to inspect its other speciality parts
            // without attaching them.
            var organizationCommit = risContext.OrganizationCommits.AsNoTracking().Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.Speciality)).Single(e => e.Id == specialityPart.CommitId);
            // Only a linked speciality that is not yet verified is handled. Verified ones stay
            // linked.
            if (specialityPart.Entity.Speciality != null && !specialityPart.Entity.Speciality.IsVerified)
            {
                var specialityForDelete = risContext.Specialities.Find(specialityPart.Entity.SpecialityId);
                // The part's link is cleared whether or not the speciality record itself is then
                // removed.
                specialityPart.Entity.SpecialityId = null;
                specialityPart.Entity.Speciality = null;
                // Example: if parts 5 and 6 both point to speciality 40, cancelling part 5 unlinks
                // it but keeps speciality 40 for part 6.
                if (!organizationCommit.OrganizationSpecialityParts.Any(e =>
                            e.Entity.SpecialityId == specialityForDelete.Id && e.Id != specialityPart.Id))
                {
                    // Remove only marks the entity for deletion in the context. It is written when
                    // that context next saves changes.
                    risContext.Specialities.Remove(specialityForDelete);
                }
            }
            return base.CancelModification(id);
        }

        public override IHttpActionResult Erase(int id)
        {
            permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");
            // Single throws if no part has this id.
            var specialityPart = risContext.OrganizationSpecialityParts.Single(e => e.Id == id);

            // The lookup uses the part's InitialPartId, not its current Id, as the speciality id
            // in the other database.
            if (HasSelectedSpeciality(specialityPart.InitialPartId))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_IsSelectedInRas);
            }

            return base.Erase(id);
        }

        private bool HasSelectedSpeciality(int? initialPartId)
        {
            // A new connection is opened for each call and disposed by the using block. Dapper
            // opens a closed connection for the query and closes it afterwards.
            using (IDbConnection dbConn = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                var getSql = @"select specialityid from assignmentpositionspeciality where specialityid = @specialityid";

                // True when at least one row matches. A null initialPartId is sent as SQL NULL,
                // which "=" matches with no row, so the result is false.
                return dbConn.Query<int>(getSql, new
                {
                    specialityid = initialPartId
                })
                    .Any();
            }
        }
    }
}
