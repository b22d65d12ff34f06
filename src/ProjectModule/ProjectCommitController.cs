/*
 * Serves read access to project commits and one flag update over Web API, all through the shared
 * RisDbContext. The single-commit and lookup-by-number endpoints load a commit first, then check
 * the read permission against that commit's lot. The three read endpoints each write an
 * ActionWorkflow audit entry. The filtered listing limits public users to the lots LotUserService
 * authorises for them, and returns one page together with the total match count.
 */
namespace LanriZa.ProjectModule
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Infrastructure.OAuth;
    using System.Web.Http;
    using LanriZa.ProjectModule.Models;
    using System.Data.Entity;
    using Infrastructure.Permissions;
    using AbInfrastructure.EntityData.Linq;
    using LanriZa.ProjectModule.Dtos;
    using LanriZa.Portal.Models;
    using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
    using AbInfrastructure.EntityData.Models;
    using System.Linq.Expressions;
    using Dtos;
    using ActionWorkflows.Models;
    using ActionWorkflows.Services;
    using ProjectStateType = AbInfrastructure.Register.CommitState;

    [Authorize]
    [RoutePrefix("api/ProjectCommit")]
    public class ProjectCommitController : ApiController
    {
        /// <summary>
        /// Taken from the same context in the constructor, so its queries share that context's
        /// change tracking.
        /// </summary>
        private readonly DbSet<ProjectCommit> commitRepository;
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly LotUserService lotUserService;
        private readonly UserContext userContext;
        private readonly ActionWorkflowService actionWorkflowService;

        public ProjectCommitController(RisDbContext context, PermissionVerificator permissionVerificator,
                                       LotUserService lotUserService, UserContext userContext, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.commitRepository = context.Set<ProjectCommit>();
            this.permissionVerificator = permissionVerificator;
            this.userContext = userContext;
            this.lotUserService = lotUserService;
            this.actionWorkflowService = actionWorkflowService;
        }

        [Route("{id:int}")]
        public IHttpActionResult Get(int id)
        {
            // Single throws when no commit has this id. The lot is included because the permission
            // check uses its id and the audit note reads its Number.
            ProjectCommit result = this.context.ProjectCommits
                .Include(e => e.Lot)
                .Single(e => e.Id == id);

            // The permission can only be checked after loading, because the lot id comes from the
            // commit itself. It runs before the audit entry is written.
            this.permissionVerificator.Verify("registerRnd#read", result.LotId, typeof(ProjectLot));

            ActionWorkflow actionWorkflow = new ActionWorkflow
            {
                ProjectLotId = result.LotId,
                Note = string.Format("ProjectCommit:GetById: Преглед на проект с номер {0}", result.Lot.Number)
            };

            this.actionWorkflowService.Create(actionWorkflow);

            // Applies only to public users viewing a commit tied to a group modification: a Draft
            // modification gives HidePartActions false, and any other state gives true. In every
            // other case the entity's value is returned unchanged.
            if (result.GroupModificationId.HasValue && this.userContext.IsPublicUser)
            {
                GroupModification groupModification = this.context.GroupModifications.Single(e => e.Id == result.GroupModificationId.Value);
                result.HidePartActions = groupModification.State == GroupModificationState.Draft ? false : true;
            }

            return this.Ok(result);
        }

        /// <summary>
        /// Although routed as GET, this endpoint changes data. The flag is bound from the query
        /// string.
        /// </summary>
        [HttpGet]
        [Route("{commitId:int}/ChangeNotForCommitFlag")]
        public void SetGroupModificationReturnToDraft(int commitId, bool flag)
        {
            // Single throws if the id is unknown. The flag is only assigned in memory here and
            // reaches the database through SaveChanges, which runs after VerifyInternalUser.
            var commit = this.context.ProjectCommits.Single(e => e.Id == commitId);
            commit.GroupModificationNotForCommit = flag;
            this.permissionVerificator.VerifyInternalUser("registerRnd#edit");
            this.context.SaveChanges();
        }

        [HttpPost]
        [Route("Actual/Filtered")]
        public IHttpActionResult GetActualFiltered(ProjectFilterDto projectFilter)
        {
            // The permission is checked before the audit entry and the query.
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            ActionWorkflow actionWorkflow = new ActionWorkflow
            {
                Note = string.Format("ProjectCommit:GetFiltered: Преглед на проекти")
            };

            this.actionWorkflowService.Create(actionWorkflow);

            // The filter DTO's conditions are combined with And, so the lot restriction becomes
            // part of the same database query.
            Expression<Func<ProjectCommit, bool>> predicate = projectFilter.GetPredicate();
            if (this.userContext.IsPublicUser)
            {
                // The authorised lot ids are captured by the predicate's closure and applied
                // through Contains when the query runs.
                IEnumerable<int> ids = this.lotUserService.GetAuthorizedLotIds(typeof(ProjectLot));
                predicate = predicate.And(e => ids.Contains(e.LotId));
            }

            // Only these five commit states are listed, so commits in any other state never
            // appear, whatever the filter.
            IQueryable<ProjectCommit> projectCommitsQuery = this.commitRepository
                .Where(e => e.State == ProjectStateType.committed || e.State == ProjectStateType.approved ||
                            e.State == ProjectStateType.returned || e.State == ProjectStateType.draft ||
                            e.State == ProjectStateType.bilateralCommitted)
                .Where(predicate)
                .Include(e => e.ProjectBasicPart.Entity)
                .Include(e => e.Lot);

            // The count is taken before paging, so TotalRecords covers every match. For example,
            // 45 matches with Offset 20 and Limit 10 return matches 21 to 30, and TotalRecords is
            // 45.
            int totalRecords = projectCommitsQuery.Count();
            // Ordering by descending Id puts the newest commits first and gives Skip a stable
            // order. AsNoTracking avoids tracking rows that are only serialised.
            IQueryable<ProjectCommit> projectsOnPage = projectCommitsQuery
                .OrderByDescending(e => e.Id)
                .Skip(projectFilter.Offset)
                .Take(projectFilter.Limit)
                .AsNoTracking();

            return this.Ok(new
            {
                TotalRecords = totalRecords,
                Data = projectsOnPage.ToList(),
            });
        }

        [Route("GetIdsByNumber/{number:int}")]
        public IHttpActionResult GetIdsByNumber(int number)
        {
            // Unlike the listing, this lookup accepts only the committed, approved and draft
            // states. Single throws unless exactly one such commit exists for the lot number. The
            // int? casts let absent related parts project as null.
            var queryProjects = this.context.ProjectCommits
                .Include(e => e.Lot)
                .Include(e => e.ProjectBasicPart.Entity)
                .Where(e => e.Lot.Number == number && (e.State == ProjectStateType.committed ||
                                                       e.State == ProjectStateType.approved ||
                                                       e.State == ProjectStateType.draft))
                .Select(e => new
                {
                    Name = e.ProjectBasicPart.Entity.Name,
                    Number = number,
                    LotId = e.LotId,
                    CommitId = e.Id,

                    ProjectBasic = new
                    {
                        Id = (int?)e.ProjectBasicPart.Entity.Id
                    },

                    ProjectPartnerOrganization = e.ProjectPartnerOrganizationParts.Select(s => new
                    {
                        Id = (int?)s.Entity.Id,
                        PartId = (int?)s.Id,
                        OrganizationLotId = (int?)s.Entity.OrganizationLotId
                    }),

                    ProjectPartnerScientist = e.ProjectPartnerScientistParts.Select(s => new
                    {
                        Id = (int?)s.Entity.Id,
                        PartId = (int?)s.Id,
                        ScientistLotId = (int?)s.Entity.ScientistLotId
                    }),

                    ProjectTeamScientist = e.ProjectTeamScientistParts.Select(s => new
                    {
                        Id = (int?)s.Entity.Id,
                        PartId = (int?)s.Id,
                        ScientistLotId = (int?)s.Entity.ScientistLotId
                    }),

                    ProjectFinancingInformation = new
                    {
                        Id = (int?)e.ProjectFinancingInformationPart.Entity.Id
                    }
                }).Single();

            // The permission uses the LotId from the projection, so it is checked only after the
            // query has run.
            this.permissionVerificator.Verify("registerRnd#read", queryProjects.LotId, typeof(ProjectLot));

            ActionWorkflow actionWorkflow = new ActionWorkflow
            {
                ProjectLotId = queryProjects.LotId,
                Note = string.Format("ProjectCommit:GetIdsByNumber: Извеждане на Id-тата на всички проекти към партидата с номер {0}", queryProjects.Number)
            };
            // Records that the ids for this lot number were read.
            this.actionWorkflowService.Create(actionWorkflow);

            return this.Ok(queryProjects);
        }
    }
}
