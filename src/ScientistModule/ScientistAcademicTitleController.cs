/*
 * Manages the academic title parts of a scientist commit, on top of the generic
 * AuthorizedPartController. Reads need registerRnd#read and writes need registerRnd#edit.
 * Start-modification and erase add a check on the group-modification author, plus an organization
 * check when the commit belongs to a group modification. Loaded titles get their organization and
 * faculty commits resolved from their lot ids. Titles can also be fetched from the dissertations
 * register, or erased while a fresh copy is created in the same commit.
 */
using System;
using System.Web.Http;
using LanriZa.ActionWorkflows;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.OrganizationModule;
using LanriZa.RegisterDissertationsIntegrationModule;
using Npgsql;
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.Infrastructure;
using System.Data.Entity;
using System.Linq;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.OrganizationModule.Enums;
using LanriZa.RegisterDissertationsIntegrationModule.Models;
using LanriZa.Services;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/ScientistCommit/ScientistAcademicTitle")]
    public class ScientistAcademicTitleController : AuthorizedPartController<ScientistLot, ScientistCommit, ScientistAcademicTitlePart,
        ScientistAcademicTitle>
    {
        /// <summary>
        /// Used only to read academic titles from the dissertations register.
        /// </summary>
        private readonly RdRepository rdRepository;

        public ScientistAcademicTitleController(RisDbContext context, PermissionVerificator permissionVerificator,
            RdRepository rdRepository, ActionWorkflowService actionWorkflowService) : base(context, permissionVerificator, actionWorkflowService)
        {
            this.rdRepository = rdRepository;
        }

        /// <summary>
        /// Resolves the actual commit for each lot id that is set, via GetActualCommit with the
        /// flag true. When an id is null the matching commit property is left as it was.
        /// </summary>
        protected override void GetCustomLogic(ScientistAcademicTitle entity)
        {
            if (entity.OrganizationLotId != null)
            {
                entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationLotId, true, context);
            }

            if (entity.OrganizationFacultyLotId != null)
            {
                entity.OrganizationFacultyCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(entity.OrganizationFacultyLotId, true, context);
            }
        }

        [Route("{commitId:int}/GetDissertations")]
        public IHttpActionResult GetFromDissertations(int commitId)
        {
            // Single throws when no commit has this id. When the lot has no
            // RegisterDissertationsPersonId the response body is null rather than an error.
            VerifyPermissionByCommit("registerRnd#read", commitId);
            var rdPersonId =
                context.Set<ScientistCommit>()
                    .Include(e=> e.Lot)
                    .Single(e => e.Id == commitId).Lot.RegisterDissertationsPersonId;
            if (rdPersonId.HasValue)
                return Ok(rdRepository.GetScientistAcademicTitle(rdPersonId.Value));
            return Ok<object>(null);
        }

        /// <summary>
        ///     Добавление части в коммит
        /// </summary>
        /// <returns>Созданная часть</returns>
        public override IHttpActionResult Post(int commitId, ScientistAcademicTitle entity)
        {
            // The edit permission and the single-part group-modification author check both run
            // before the base Post adds the part.
            VerifyPermissionByCommit("registerRnd#edit", commitId);
            permissionVerificator.VerifySinglePartGroupModificationAuthor(commitId, nameof(ScientistCommit));
            return base.Post(commitId, entity);
        }

        public override IHttpActionResult StartModification(int id)
        {
            // Permission and author checks come first. Then the part and its commit are loaded,
            // and Single throws if either is missing.
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);
            var part = context.Set<ScientistAcademicTitlePart>().Single(e => e.Id == id);
            var commit = context.Set<ScientistCommit>().Single(e => e.Id == part.CommitId);
            // The organization check runs only for commits that belong to a group modification.
            if (commit.GroupModificationId != null)
            {
                permissionVerificator.ValidateOrganizationFromAcademicTitleIsGroupModification(id);
            }

            return base.StartModification(id);
        }

        public override IHttpActionResult Erase(int id)
        {
            // Follows the same order of checks as StartModification before the base Erase runs.
            VerifyPermissionByPartId("registerRnd#edit", id);
            VerifyGroupModificationAuthor(id);

            var part = context.Set<ScientistAcademicTitlePart>().Single(e => e.Id == id);
            var commit = context.Set<ScientistCommit>().Single(e => e.Id == part.CommitId);
            if (commit.GroupModificationId != null)
            {
                permissionVerificator.ValidateOrganizationFromAcademicTitleIsGroupModification(id);
            }

            return base.Erase(id);
        }
        
        /// <param name="scientistCommitId">Id коммита сотрудника </param>
        /// <param name="organizationLotId">Id лота организации ссылающийся на коммит, часть которого надо удалить</param>
        /// <returns>Удаленная часть</returns>
        [Route("{scientistCommitId:int}/EraseWithCopy/{organizationLotId:int}")]
        public IHttpActionResult EraseWithCopy(int scientistCommitId, int organizationLotId)
        {
            // Picks the one part of this commit whose organization or faculty lot equals
            // organizationLotId. Single throws when there are none or several.
            var part = context.Set<ScientistAcademicTitlePart>().Single(e =>
                (e.Entity.OrganizationLotId == organizationLotId ||
                 e.Entity.OrganizationFacultyLotId == organizationLotId) && e.CommitId == scientistCommitId);
            // The commit must be Modified or ActualWithModification, otherwise Single throws. The
            // permission checks below run only after both lookups succeed, because they need the
            // part id.
            var commit = context.Set<ScientistCommit>().Single(e =>
                e.Id == part.CommitId && (e.State == CommitState.Modified || e.State == CommitState.ActualWithModification));

            VerifyPermissionByPartId("registerRnd#edit", part.Id);
            VerifyGroupModificationAuthor(part.Id);
            if (commit.GroupModificationId != null)
            {
                permissionVerificator.ValidateOrganizationFromAcademicTitleIsGroupModification(part.Id);
            }

            // Reloads the part with its aggregate includes and requires it to be Actual. It is
            // then marked Deleted, its entity is replaced by a clone and the change is saved.
            var lastVersionPart = new ScientistAcademicTitlePart().GetAggregateRootIncludes(context).Single(e => e.Id == part.Id && e.State == PartState.Actual);
            lastVersionPart.State = PartState.Deleted;
            lastVersionPart.Entity = (ScientistAcademicTitle) EntityService.Clone(part.Entity);
            context.SaveChanges();

            // Resolves the organization data on both the part and its entity so that the returned
            // object carries the organization and faculty commits.
            GetCustomLogic(lastVersionPart);
            GetCustomLogic(lastVersionPart.Entity);

            // The copy keeps the title, contract, organization, faculty, research area and
            // additional information. It always sets OrganizationRndType to InRnd and IsCurrent to
            // false.
            var dataCopy = new ScientistAcademicTitle
            {
                AcademicTitleId = lastVersionPart.Entity.AcademicTitleId,
                ContractDate = lastVersionPart.Entity.ContractDate,
                ContractNum = lastVersionPart.Entity.ContractNum,
                OrganizationRndType = OrganizationRndType.InRnd,
                OrganizationLotId = lastVersionPart.Entity.OrganizationLotId,
                ResearchAreaId = lastVersionPart.Entity.ResearchAreaId,
                AdditionalInformation = lastVersionPart.Entity.AdditionalInformation,
                OrganizationFacultyLotId = lastVersionPart.Entity.OrganizationFacultyLotId,
                IsCurrent = false
            };

            EntityService.ClearNavigationProperties(dataCopy);

            // The copy becomes a new Created part of the same commit.
            var migratedPart = new ScientistAcademicTitlePart
            {
                State = PartState.Created,
                Entity = dataCopy,
                CommitId = commit.Id
            };

            // The first save assigns the new part's Id, and the second makes the part its own
            // InitialPartId. Both saves run inside one transaction, which is committed after the
            // second.
            using (var tx = context.BeginTransaction())
            {
                context.Set<ScientistAcademicTitlePart>().Add(migratedPart);
                context.SaveChanges();
                migratedPart.InitialPartId = migratedPart.Id;
                context.SaveChanges();
                tx.Commit();
            }

            // Returns the deleted version, not the new copy.
            return Ok(lastVersionPart);
        }
    }
}
