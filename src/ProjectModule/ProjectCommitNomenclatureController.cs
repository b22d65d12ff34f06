/*
 * Serves read-only lookups of project commits for selection controls over HTTP. Each action checks
 * the read permission, then builds a predicate that limits public users to lots they are
 * authorized for and adds optional text filtering. It then queries commits with their basic-part
 * entity and lot loaded. Each action also records an action-workflow entry describing the view.
 * The list action returns names with a state label appended, while the multi-select action returns
 * one page plus a total count.
 */
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Nomenclatures;
using LanriZa.Portal.Models;
using LanriZa.ProjectModule.Models;

namespace LanriZa.ProjectModule
{
	[RoutePrefix("api/ProjectCommitNomenclature")]
	public class ProjectCommitNomenclatureController : ApiController
	{
		private readonly RisDbContext context;
		private readonly PermissionVerificator permissionVerificator;
		private readonly UserContext userContext;
		private readonly LotUserService lotUserService;
		private readonly ActionWorkflowService actionWorkflowService;

		public ProjectCommitNomenclatureController(
			RisDbContext context,
			PermissionVerificator permissionVerificator,
			UserContext userContext,
			LotUserService lotUserService,
			ActionWorkflowService actionWorkflowService)
		{
			this.context = context;
			this.permissionVerificator = permissionVerificator;
			this.userContext = userContext;
			this.lotUserService = lotUserService;
			this.actionWorkflowService = actionWorkflowService;
		}

		[Route("{id:int}")]
		public IHttpActionResult Get(int id)
		{
			permissionVerificator.VerifyIfInternalUser("registerRnd#read");

			// Starts from an always-true predicate so that later filters are combined with And
			// only when they apply.
			var predicate = PredicateBuilder.True<ProjectCommit>();
			// Public users see only commits of lots returned as authorized for ProjectLot; other
			// users get no extra restriction.
			if (userContext.IsPublicUser)
			{
				var ids = lotUserService.GetAuthorizedLotIds(typeof(ProjectLot));
				predicate = predicate.And(e => ids.Contains(e.LotId));
			}

			// Single throws when no commit of this lot is Authorized, NeedFinishing or Draft, or
			// when more than one matches. It also throws when the predicate hides the lot from a
			// public user.
			var q = context.ProjectCommits
				.Include(e => e.ProjectBasicPart.Entity)
				.Include(e => e.Lot)
				.Where(predicate)
				.Single(e => e.LotId == id && (e.State == CommitState.Authorized || e.State == CommitState.NeedFinishing
				                               || e.State == CommitState.Draft));

			// The workflow entry is tied to the found lot and records its number, so it is created
			// only after the lookup succeeded.
			var actionWorkflow = new ActionWorkflow
			{
				ProjectLotId = q.LotId, Note = $"ProjectCommit:Nomenclature:GetById: Преглед на проект чрез nomenclature-select с номер {q.Lot.Number}"
			};
			actionWorkflowService.Create(actionWorkflow);
			return Ok(q);
		}

		[Route("")]
		public IHttpActionResult Get(int? organizationLotId = null, bool includeDeleted = false,
			string textFilter = null, int? limit = null, int? offset = null)
		{
			permissionVerificator.VerifyIfInternalUser("registerRnd#read");
			
			// Unlike the by-id action, this entry is written before any filtering runs and carries
			// no lot id.
			var actionWorkflow = new ActionWorkflow
			{
				Note = $"ProjectCommit:Nomenclature:GetAll: Преглед на проекти чрез nomenclature-select "
			};
			actionWorkflowService.Create(actionWorkflow);

			var predicate = PredicateBuilder.True<ProjectCommit>();
			if (userContext.IsPublicUser)
			{
				var ids = lotUserService.GetAuthorizedLotIds(typeof(ProjectLot));
				predicate = predicate.And(e => ids.Contains(e.LotId));
			}

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				// An all-digit filter is matched exactly against the lot number, so "42" finds
				// only lot 42; int.Parse throws for digit strings beyond the int range. Other text
				// is a trimmed, case-insensitive substring match on the entity name.
				if (textFilter.All(char.IsDigit))
				{
					var textFilterNumber = int.Parse(textFilter);
					predicate = predicate.And(e => textFilterNumber == e.Lot.Number);
				}
				else
				{
					predicate = predicate.And(e =>
						e.ProjectBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
				}
			}

			// Deleted commits appear only when includeDeleted is true, and a null
			// organizationLotId turns the organization filter into a constant true. Rows are
			// sorted by entity name before any paging.
			var query = context.ProjectCommits
				.Include(e => e.ProjectBasicPart.Entity)
				.Include(e => e.Lot)
				.Where(e => e.State == CommitState.Authorized || e.State == CommitState.Receipt ||
				            e.State == CommitState.NeedFinishing ||
				            (includeDeleted ? e.State == CommitState.Deleted : false))
				.Where(e => organizationLotId != null ? e.ProjectBasicPart.Entity.OrganizationLotId == organizationLotId : true)
				.Where(
					predicate)
				.OrderBy(e => e.ProjectBasicPart.Entity.Name);

			// With a limit, the query skips offset rows (0 when absent), takes limit rows and
			// loads them untracked; without a limit, every matching row is returned. In both
			// branches the name change happens in memory after ToList and is not saved by this
			// action.
			var result= limit != null
				? query.Skip(offset.HasValue ? offset.Value : 0)
					.Take(limit.Value)
					.AsNoTracking()
					.ToList()
					.Select(e =>
					{
						e.ProjectBasicPart.Entity.Name = e.ProjectBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
						return e;
						
					})
				: query
					.ToList()
					.Select(e =>
					{
						e.ProjectBasicPart.Entity.Name = e.ProjectBasicPart.Entity.Name + CommitStateNomenclatureHelper.GetStateName(e.State);
						return e;
						
					});
			return Ok(result);
		}
		
		
		[Route("MultiSelect")]
		public IHttpActionResult GetMultiSelect(string textFilter = null, int limit = 10, int offset = 0)
		{
			permissionVerificator.VerifyIfInternalUser("registerRnd#read");
			
			var actionWorkflow = new ActionWorkflow
			{
				Note = $"ProjectCommit:Nomenclature:GetMultiSelect: Преглед на проекти чрез multi-nomenclature-select "
			};
			
			actionWorkflowService.Create(actionWorkflow);
			
			var predicate = PredicateBuilder.True<ProjectCommit>();
			if (userContext.IsPublicUser)
			{
				var ids = lotUserService.GetAuthorizedLotIds(typeof(ProjectLot));
				predicate = predicate.And(e => ids.Contains(e.LotId));
			}

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				// Here an all-digit filter is a substring match on the lot number rendered as text
				// by SqlFunctions.StringConvert, so "4" matches lots 4, 14 and 40, and no integer
				// parsing takes place.
				if (textFilter.All(char.IsDigit))
				{
					predicate = predicate.And(e => SqlFunctions.StringConvert((double) e.Lot.Number).Contains(textFilter));
				}
				else
				{
					predicate = predicate.And(e =>
						e.ProjectBasicPart.Entity.Name.Trim().ToLower().Contains(textFilter.Trim().ToLower()));
				}
			}

			// Only Authorized, Receipt and NeedFinishing commits are offered; this action has no
			// option for deleted ones.
			var query = context.ProjectCommits
				.Include(e => e.ProjectBasicPart.Entity)
				.Include(e => e.Lot)
				.Where(predicate)
				.Where(e => e.State == CommitState.Authorized || e.State == CommitState.Receipt ||
				            e.State == CommitState.NeedFinishing);

			// Newest lots come first by descending lot id. With the defaults limit 10 and offset
			// 0, offset 20 returns the third page of ten.
			var resultQuery = query
				.OrderByDescending(e => e.LotId)
				.Skip(offset)
				.Take(limit)
				.AsNoTracking();

			var result = resultQuery.ToList();


			// TotalCount runs a separate count over the unpaged query so the client can page. This
			// is a second database round trip made after the page is loaded.
			var resultSet = new SearchResultDto<ProjectCommit>
			{
				TotalCount = query.Count(),
				Result = result
			};

			return Ok(resultSet);
		}
	}
}
