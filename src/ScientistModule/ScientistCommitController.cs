/*
 * Serves HTTP endpoints over scientist register commits. It can load one commit by id, list a
 * filtered page of commits, return every part id for a lot number, link or unlink a lot and a
 * dissertation-register person, and set a group-modification flag on a commit. Read endpoints
 * check permissions against the commit's lot, then record an ActionWorkflow entry describing the
 * view before returning. All endpoints share one RisDbContext, and commitRepository is a set taken
 * from that same context, so edits made through either are saved by its SaveChanges.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using LanriZa.ScientistModule.Dtos;
using LanriZa.ScientistModule.Models;
using LanriZa.Services;
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using PredicateBuilder = AbInfrastructure.EntityData.Linq.PredicateBuilder;
using CommitStates = AbInfrastructure.Register.CommitState;

namespace LanriZa.ScientistModule
{
    [Authorize]
    [RoutePrefix("api/ScientistCommit")]
    public class ScientistCommitController : ApiController
    {
        /// <summary>
        /// Typed set from the injected context, used by the filtered list query.
        /// </summary>
        private readonly DbSet<ScientistCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly LotUserService lotUserService;
        private readonly UserContext userContext;
        private readonly ActionWorkflowService actionWorkflowService;

        public ScientistCommitController(RisDbContext context, PermissionVerificator permissionVerificator, LotUserService lotUserService, UserContext userContext, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<ScientistCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id, so the read permission is checked only
            // after the commit is loaded, against its LotId.
            var commit = context.ScientistCommits
                .Include(e => e.Lot)
                .Include(e => e.ScientistBasicPart.Entity)
                .Single(e => e.Id == id);
            permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(ScientistLot));

            // For public users viewing a commit that belongs to a group modification,
            // HidePartActions is false only while that modification is Draft, and true in any
            // other state. For internal users the flag is left as loaded.
            if (commit.GroupModificationId.HasValue && userContext.IsPublicUser)
            {
                var groupModificationCommit = context.GroupModifications.Single(e => e.Id == commit.GroupModificationId.Value);
                commit.HidePartActions = (groupModificationCommit.State == GroupModificationState.Draft ? 0 : 1) != 0;
            }

            var actionWorkflow = new ActionWorkflow
            {
                ScientistLotId = commit.LotId,
                Note = $"ScientistCommit:GetById Преглед на учен с номер {commit.Lot.Number}"
            };
            // Every successful read is logged with the lot number before the commit is returned.
            actionWorkflowService.Create(actionWorkflow);
            return Ok(commit);
        }

        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(ScientistFilterDto scientistFilter)
        {
            permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            Expression<Func<ScientistCommit, bool>> predicate = scientistFilter.GetPredicate();
            // Public users get the caller's filter ANDed with the lot ids they are authorized for,
            // so rows outside those lots are excluded even when the filter matches them.
            if (userContext.IsPublicUser)
            {
                var ids = lotUserService.GetAuthorizedLotIds(typeof(ScientistLot));
                predicate = PredicateBuilder.And(predicate, (e) => ids.Contains(e.LotId));
            }

            // Only commits in the ChangeFixed, Fixed, PendingReview, Active or Archived states are
            // listed; any other state is filtered out before the caller's predicate applies.
            var gm = commitRepository
                .Include(e => e.Lot)
                .Include(e => e.ScientistBasicPart.Entity)
                .Include(e => e.ScientistAcademicTitleParts.Select(s => s.Entity))
                .Where(e => e.State == CommitStates.ChangeFixed || 
                            e.State == CommitStates.Fixed || 
                            e.State == CommitStates.PendingReview || 
                            e.State == CommitStates.Active ||
                            e.State == CommitStates.Archived)
                .Where(predicate);
            // The count is taken before paging, so the response reports all matches while items
            // holds one page. For example, 35 matches with offset 20 and limit 10 give count 35
            // and items 21 to 30 in name order.
            int total = gm.Count();
            // AsNoTracking means the changes made in the loop below alter only the returned
            // objects and are not saved by any later SaveChanges.
            var result = gm.OrderBy(e => e.ScientistBasicPart.Entity.Name).Skip(scientistFilter.Offset).Take(scientistFilter.Limit).AsNoTracking().ToList();

            foreach (var com in result)
            {
                foreach (var academicTitle in com.ScientistAcademicTitleParts.Select(e => e.Entity))
                {
                    // The faculty's current organization commit is attached only when both the
                    // organization lot id and the faculty lot id are set; otherwise
                    // OrganizationFacultyCommit stays as loaded.
                    if (academicTitle.OrganizationLotId != null)
                    {
                        if (academicTitle.OrganizationFacultyLotId != null)
                        {
                            academicTitle.OrganizationFacultyCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(academicTitle.OrganizationFacultyLotId, true, context);
                        }
                    }
                }

                if (com.ScientistBasicPart.Entity != null)
                {
                    // HideUin runs on each listed scientist's basic entity before the page is
                    // returned, and is skipped when that entity is null.
                    com.ScientistBasicPart.Entity.HideUin();
                }
            }

            var actionWorkflow = new ActionWorkflow
            {
                Note = $"ScientistCommit:GetFiltered: Преглед на учени"
            };
            actionWorkflowService.Create(actionWorkflow);
            return Ok(new { count = total, items = result });
        }

        [HttpGet]
        [Route("connectRegisterDissertationsPersonWithScientistLot")]
        public void ConnectLotWithRegisterDissertationsPerson(int lotId, int personId)
        {
            // Edit permission is checked on the lot before it is loaded; Single throws when the
            // lot does not exist. The person id is stored as given.
            permissionVerificator.Verify("registerRnd#edit", lotId, typeof(ScientistLot));
            var lot = context.ScientistLots.Single(e => e.Id == lotId);
            lot.RegisterDissertationsPersonId = personId;
            context.SaveChanges();
        }

        [HttpGet]
        [Route("DisconnectRegisterDissertationsPerson")]
        public void DisconnectRegisterDissertationsPerson(int lotId)
        {
            // Setting the id to null removes the lot's link to a dissertation-register person.
            permissionVerificator.Verify("registerRnd#edit", lotId, typeof(ScientistLot));
            var lot = context.ScientistLots.Single(e => e.Id == lotId);
            lot.RegisterDissertationsPersonId = null;
            context.SaveChanges();
        }
        
        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // The flag is set before the permission check, but SaveChanges comes after it, so a
            // failed check leaves the change unsaved.
            var commit = context.ScientistCommits.Single(e => e.Id == commitId);
            commit.GroupModificationNotForCommit = flag;

            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            context.SaveChanges();
        }

        [Route("GetIdsByNumber/{number:int}")]
        public IHttpActionResult GetIdsByNumber(int number)
        {
            // Single needs exactly one ChangeFixed, Fixed or Active commit for the lot number, and
            // throws on zero or several. The int? casts let a missing single part, such as no
            // correspondence part, project to a null Id instead of failing the query.
            var commit = context.ScientistCommits
              .Include(e => e.Lot)
              .Include(e => e.ScientistBasicPart.Entity)
              .Where(e => e.Lot.Number == number && (e.State == CommitStates.ChangeFixed || e.State == CommitStates.Fixed || e.State == CommitStates.Active))
              .Select(e => new
              {
                  Name = e.ScientistBasicPart.Entity.Name,
                  Number = number,
                  LotId = e.LotId,
                  CommitId = e.Id,
                  ScientistBasic = new { Id = (int?)e.ScientistBasicPart.Entity.Id },
                  ScientistCorrespondence = new { Id = (int?)e.ScientistCorrespondencePart.Entity.Id },
                  ScientistLanguageSkill = e.LanguageSkillParts.Select(s => new { Id = (int?)s.Entity.Id, PartId = (int?)s.Id, Name = s.Entity.Language.Name }),
                  ScientistAcademicRank = e.ScientistAcademicRankParts.Select(s => new { Id = (int?)s.Entity.Id, PartId = (int?)s.Id, ScienceSpecialty = s.Entity.ScienceSpecialty }),
                  ScientistAcademicTitle = e.ScientistAcademicTitleParts.Select(s => new { Id = (int?)s.Entity.Id, PartId = (int?)s.Id, AcademicTitle = s.Entity.AcademicTitle.Name, ContractDate = s.Entity.ContractDate, OrganizationLotId = (int?)s.Entity.OrganizationLotId }),
                  ScientistHonorableTitle = e.ScientistHonorableTitleParts.Select(s => new { Id = (int?)s.Entity.Id, PartId = (int?)s.Id, OrganizationName = s.Entity.OrganizationName, ContractDate = s.Entity.ContractDate }),
                  ScientistOther = new { Id = (int?)e.ScientistOtherPart.Entity.Id },
                  ScientistPublication = e.PublicationParts.Select(s => new { Id = (int?)s.Entity.Id, PartId = (int?)s.Id, OriginalTitle = s.Entity.OriginalTitle, Year = s.Entity.Year })
              })
              .Single();

            // The read permission is checked on the LotId from the projected result, after the
            // query has run.
            permissionVerificator.Verify("registerRnd#read", commit.LotId, typeof(ScientistLot));

            var actionWorkflow = new ActionWorkflow
            {
                ScientistLotId = commit.LotId,
                Note = $"ScientistCommit:GetIdsByNumber: Извеждане на Id-тата на всички учени към партидата с номер {commit.Number}"
            };
            // The lookup is logged with the lot number before the id set is returned.
            actionWorkflowService.Create(actionWorkflow);
            return Ok(commit);
        }
    }
}
