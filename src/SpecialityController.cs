/*
 * Web API controller for the speciality nomenclature: paged search, a filtered list, create,
 * rename, delete, activate, deactivate, verify, and two Excel exports. Reads and writes go through
 * the RIS context. Creator names come from the EMS user table, and a rename is also written to a
 * separate PostgreSQL database. Public users may only see or create specialities in research areas
 * accredited to their permitted institutions, and what they create stays unverified with no code.
 * Internal users get a code from GenerateCodeMON and immediate verification. Parent organizations
 * are found by following each commit's OrganizationLotId link upward until a commit has none.
 */
using AbInfrastructure.EntityData.Nomenclature;
using Dapper;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.ExcelProcessor;
using LanriZa.Infrastructure.Linq;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Dtos;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.Portal.Models;
using LanriZa.Reports.Dtos;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using OrganizationStates = AbInfrastructure.Register.CommitState;
using PartStates = AbInfrastructure.Register.PartState;

namespace LanriZa
{
	/// <summary>
	/// Inherits the generic nomenclature endpoints and overrides Get, Put, Post and Delete; the
	/// inherited repository field is the query source for several actions.
	/// </summary>
	[RoutePrefix("api/Nomenclature/Speciality")]
	public class SpecialityController : NomenclatureController<Speciality>
	{
		/// <summary>
		/// Same context instance handed to the base class, kept here for direct access to related
		/// sets such as commits, parts and histories.
		/// </summary>
		private readonly RisDbContext risDbContext;
		private readonly DomainValidator domainValidator;
		private readonly PermissionVerificator permissionVerificator;
		private readonly ActionWorkflowService actionWorkflowService;
		private readonly UserContext userContext;
		private readonly LotUserService lotUserService;
		/// <summary>
		/// Separate context that holds user records; only read here, to resolve creator and editor
		/// names.
		/// </summary>
		private readonly EmsDbContext emsContext;
		private readonly IExcelProcessor excelProcessor;

		/// <summary>
		/// The RIS context and the view-order service are passed to the base class, which supplies
		/// the repository used in the queries below.
		/// </summary>
		public SpecialityController(
			RisDbContext context,
			DomainValidator domainValidator,
			PermissionVerificator permissionVerificator,
			ActionWorkflowService actionWorkflowService,
			UserContext userContext,
			LotUserService lotUserService,
			EmsDbContext emsContext,
			IExcelProcessor excelProcessor,
			AbInfrastructure.EntityData.Nomenclature.IViewOrderService<Speciality> viewOrderService) : base(context, viewOrderService)
		{
			this.risDbContext = context;
			this.domainValidator = domainValidator;
			this.permissionVerificator = permissionVerificator;
			this.actionWorkflowService = actionWorkflowService;
			this.userContext = userContext;
			this.lotUserService = lotUserService;
			this.emsContext = emsContext;
			this.excelProcessor = excelProcessor;
		}

		[HttpPost]
		[Route("Filtered")]
		public IHttpActionResult GetFiltered(SpecialityNomenclatureFilter specialityFilter)
		{
			// Passes for users holding either the read permission or the speciality user type.
			permissionVerificator.VerifyUserTypeOrPermission("registerRnd#read", "rndSpecialityUser");

			// A missing body is replaced by a default filter, so Offset and Limit take that type's
			// defaults instead of causing a null dereference.
			if (specialityFilter == null)
			{
				specialityFilter = new SpecialityNomenclatureFilter();
			}

			var actionWorkflow = new ActionWorkflow
			{
				Note = $"Speciality:GetFiltered: Преглед на специалности"
			};

			// Each search writes an action-workflow record before any data is read.
			actionWorkflowService.Create(actionWorkflow);

			var items = new List<SpecialitySearchDto>();
			// Loads every EMS user into memory once, so the per-row creator lookups below run in
			// memory instead of one query per row.
			List<User> users = emsContext.Users.ToList();

			// Where(specialityFilter) is an extension that applies the filter object to the query;
			// tracking is off because the rows are only read and mapped.
			var query = repository
				.AsNoTracking()
				.Include(e => e.ResearchArea)
				.Include(e => e.EducationalQualification)
				.Where(specialityFilter);

			// Public users only see specialities whose research area is among those returned by
			// GetAccreditedResearchAreas; rows with no research area are excluded.
			if (userContext.IsPublicUser)
			{
				var reserchAreaIds = GetAccreditedResearchAreas();

				query = query
					.Where(e => e.ResearchAreaId.HasValue && reserchAreaIds.Contains(e.ResearchAreaId.Value));
			}

			// The total is counted on the filtered query before paging, so it reports all matches
			// and not just the page size.
			int totalCount = query.Count();

			// Ordering by name and then code gives a stable order for Skip and Take; for example,
			// Offset 20 and Limit 10 return matches 21 to 30.
			List<Speciality> entities = query
				.OrderBy(e => e.Name)
				.ThenBy(e => e.Code)
				.Skip(specialityFilter.Offset)
				.Take(specialityFilter.Limit)
				.ToList();

			// Maps each row to the search DTO and adds the creator's full name and user type from
			// the in-memory user list.
			entities
				.ForEach(e => items.Add(new SpecialitySearchDto
				{
					Code = e.Code,
					CreatedByUserId = e.CreatedByUserId,
					CreatedByUsername = e.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == e.CreatedByUserId).Fullname : null,
					CreatedByUsertype = e.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == e.CreatedByUserId).UserType : null,
					EducationalQualification = e.EducationalQualification,
					EducationalQualificationId = e.EducationalQualificationId,
					Id = e.Id,
					IsActive = e.IsActive,
					IsVerified = e.IsVerified,
					Name = e.Name,
					ResearchArea = e.ResearchArea,
					ResearchAreaId = e.ResearchAreaId,
					CreatedByGroupModificationId = e.CreatedByGroupModificationId,
					CreatedByGroupModificationNumber = e.CreatedByGroupModificationId.HasValue
						? risDbContext.GroupModifications
							.SingleOrDefault(s => s.Id == e.CreatedByGroupModificationId)?.Number
						: null
				}));

			return Ok(new { total = totalCount, items = items });
		}

		[HttpPut]
		public override IHttpActionResult Put(Speciality entity)
		{
			// Renaming is limited to internal users with system access.
			permissionVerificator.VerifyInternalUser("system#access");

			// A blank or whitespace-only new name is rejected before any lookup.
			if (String.IsNullOrWhiteSpace(entity.Name))
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_RequiredFields);
			}

			var speciality = risDbContext
				.Specialities
				.SingleOrDefault(s => s.Id == entity.Id);

			if (speciality == null)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_DoesNotExist);
			}

			// The request is refused with Speciality_Exists when the new name is exactly the
			// stored one (ordinal, case-sensitive comparison), so a rename must actually change
			// the text.
			if (speciality.Name.Equals(entity.Name))
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_Exists);
			}

			// Only requests that carry IsVerified as true get past this point.
			if (!entity.IsVerified)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_NotVerified);
			}

			// The outer RIS transaction covers the history row, the new name and the edited
			// organization parts; it commits only after the RAS transaction below has committed.
			using (var ts = risDbContext.Database.BeginTransaction())
			{
				// Records the old name, the acting user and the time before the name is
				// overwritten, so every rename leaves one history row.
				var specialityHistory = new SpecialityHistory
				{
					UserId = userContext.UserId,
					UserFullname = emsContext.Users.Where(u => u.Id == userContext.UserId).SingleOrDefault()?.Fullname,
					SpecialityId = speciality.Id,
					SpecialityOldName = speciality.Name,
					ChangeDate = DateTime.Now
				};

				risDbContext.SpecialityHistories.Add(specialityHistory);

				speciality.Name = entity.Name;

				// The first save stores the history row and the new name inside the still-open RIS
				// transaction.
				risDbContext.SaveChanges();

				// Deferred query for every organization speciality part that points at this
				// speciality; it runs when the foreach below enumerates it.
				var organizationSpecialityParts = risDbContext.OrganizationSpecialityParts
					.Include(s => s.Entity)
					.Where(s => s.Entity.SpecialityId == entity.Id);

				// Opens a plain Npgsql connection to the RAS database, whose speciality table is
				// keyed by the part's InitialPartId and not by the RIS id.
				using (var cn = new Npgsql.NpgsqlConnection(ConfigurationProvider.Configuration.RasDbConnectionString))
				{
					var sqlCommandUpdateOrganizationSpecialityPart = @"update speciality
																			 set name = @newName
																		 where id = @initialPartId";

					cn.Open();

					using (var rasTransaction = cn.BeginTransaction())
					{
						// For each part, the name is set on the tracked RIS entity and the same
						// name is written to the RAS row with that InitialPartId, all inside the
						// RAS transaction.
						foreach (var organizationSpecialityPart in organizationSpecialityParts)
						{
							organizationSpecialityPart.Entity.Name = entity.Name;

							cn.Execute(
									sqlCommandUpdateOrganizationSpecialityPart,
									new
									{
										newName = entity.Name,
										initialPartId = organizationSpecialityPart.InitialPartId
									}, rasTransaction);
						}

						// The second RIS save stores the part names; then RAS commits, and then
						// the outer RIS transaction commits.
						risDbContext.SaveChanges();
						rasTransaction.Commit();
					}
				}

				ts.Commit();
			}

			return Ok();
		}

		public override IHttpActionResult Post(Speciality entity)
		{
			// Creating is open to users with edit permission or the speciality user type.
			permissionVerificator.VerifyUserTypeOrPermission("registerRnd#edit", "rndSpecialityUser");

			// Name, research area and educational qualification are all required; the later steps
			// dereference ResearchAreaId.Value and rely on both ids.
			if (String.IsNullOrWhiteSpace(entity.Name) || !entity.ResearchAreaId.HasValue || !entity.EducationalQualificationId.HasValue)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_RequiredFields);
			}

			// Duplicate check: same research area, same qualification, and a name equal after
			// trimming and lower-casing. For example, " Physics " clashes with an existing
			// "physics" in the same area and qualification.
			if (risDbContext.Specialities
				.Any(e =>
					e.ResearchAreaId == entity.ResearchAreaId
					&& e.EducationalQualificationId == entity.EducationalQualificationId
					&& e.Name.Trim().ToLower() == entity.Name.Trim().ToLower()))
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_Exists);
			}

			using (var ts = risDbContext.BeginTransaction())
			{
				// Public users may only create in a research area from GetAccreditedResearchAreas,
				// and their specialities are stored unverified with no code.
				if (userContext.IsPublicUser)
				{
					var reseachAreas = GetAccreditedResearchAreas();
					if (!reseachAreas.Contains(entity.ResearchAreaId.Value))
					{
						domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotCreateSpecialityWithNoRAAccreditation);
					}

					entity.IsVerified = false;
					entity.Code = null;
				}
				else
				{
					// Internal users get a generated code at once. GenerateCodeMON saves the
					// incremented counter inside this same transaction, so the counter increase is
					// discarded if the later insert fails.
					entity.Code = GenerateCodeMON(entity, risDbContext);
					entity.IsVerified = true;
				}

				entity.IsActive = true;
				// Navigation objects are cleared before Add so the new row is linked through its
				// id fields alone; GenerateCodeMON may have filled them in.
				entity.ResearchArea = null;
				entity.EducationalQualification = null;
				entity.CreateDate = DateTime.Now;
				// The current user is stored as creator, which the search DTOs later resolve to a
				// name through the EMS users.
				entity.CreatedByUserId = userContext.UserId;

				risDbContext.Specialities.Add(entity);
				risDbContext.SaveChanges();

				ts.Commit();
			}

			// Reloads the saved row with both related objects so the response carries the research
			// area and qualification.
			Speciality result = repository
				.Include(e => e.EducationalQualification)
				.Include(e => e.ResearchArea)
				.Single(e => e.Id == entity.Id);

			return Ok(result);
		}

		public override IHttpActionResult Get(
			string textFilter = null,
			int? limit = null,
			int? offset = null,
			bool getOnlyChilds = false,
			int? organizationLotId = null,
			int? level = null,
			int? parentId = null,
			string alias = null,
			bool excludeAlias = false,
			NSIQualificationType? nsiQualificationType = null,
			int? groupModificationId = null
			)
		{
			Expression<Func<Speciality, bool>> filter = PredicateBuilder.True<Speciality>();

			// Base rule: only active specialities, and only verified ones unless a group
			// modification id is given. In that case, unverified ones created by that group
			// modification are included too.
			filter = filter.And(e => e.IsActive && (groupModificationId.HasValue ? e.IsVerified || e.CreatedByGroupModificationId == groupModificationId : e.IsVerified));

			if (!String.IsNullOrWhiteSpace(textFilter))
			{
				// Free text is matched against both Name and Code through AndOrStringContains.
				ICollection<Expression<Func<Speciality, string>>> columnLookup =
					new List<Expression<Func<Speciality, string>>>()
					{
						e => e.Name,
						e => e.Code
					};

				filter = filter.AndOrStringContains(columnLookup, textFilter);
			}

			if (!String.IsNullOrWhiteSpace(alias))
			{
				// Matches the qualification alias ignoring case and surrounding spaces, or
				// excludes that alias when excludeAlias is true.
				filter = filter.And(e => excludeAlias ? alias.Trim().ToLower() != e.EducationalQualification.Alias.Trim().ToLower() : alias.Trim().ToLower() == e.EducationalQualification.Alias.Trim().ToLower());
			}

			if (getOnlyChilds)
			{
				// Keeps only specialities whose research area has a parent.
				filter = filter.And(e => e.ResearchArea.ParentId.HasValue);
			}

			if (organizationLotId.HasValue)
			{
				// Looks for the one commit of the lot in one of the listed states; SingleOrDefault
				// returns null when none match and throws when more than one matches.
				var currentCommit = risDbContext
						.OrganizationCommits
						.AsNoTracking()
						.Include(e => e.OrganizationBasicPart.Entity)
						.Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity))
						.SingleOrDefault(e => (e.State == OrganizationStates.Active
												  || e.State == OrganizationStates.Modification
												  || e.State == OrganizationStates.Draft
												  || e.State == OrganizationStates.CorrectiveNeeded
												  || e.State == OrganizationStates.Pending)
												  && e.LotId == organizationLotId);

				// Climbs from the lot to its parent lot through OrganizationLotId until it reaches
				// a commit with no parent link. If a link leads to no commit, currentCommit
				// becomes null and the research-area restriction is skipped.
				while (currentCommit != null && currentCommit.OrganizationBasicPart.Entity.OrganizationLotId.HasValue)
				{
					currentCommit = risDbContext
						.OrganizationCommits
						.AsNoTracking()
						.Include(e => e.OrganizationBasicPart.Entity)
						.Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity))
						.SingleOrDefault(e => (e.State == OrganizationStates.Active
												  || e.State == OrganizationStates.Modification
												  || e.State == OrganizationStates.Draft
												  || e.State == OrganizationStates.CorrectiveNeeded
												  || e.State == OrganizationStates.Pending)
												  && e.LotId == currentCommit.OrganizationBasicPart.Entity.OrganizationLotId);
				}

				if (currentCommit != null)
				{
					// Active accredited research areas of the top-level commit. This in-memory
					// sequence is captured in the filter, so the query tests membership against
					// these ids.
					var reserchAreaIds = currentCommit.OrganizationAccreditedResearchAreaParts
						.Where(e => e.Entity.IsActive)
						.Select(e => e.Entity.ResearchAreaId);

					filter = filter.And(e => e.ResearchAreaId.HasValue && reserchAreaIds.Contains(e.ResearchAreaId.Value));
				}
			}

			// Sorted by ViewOrder descending and then by Id, so rows with equal ViewOrder keep a
			// fixed order across pages.
			IQueryable<Speciality> query = repository
				.Include(e => e.EducationalQualification)
				.Include(e => e.ResearchArea)
				.OrderByDescending(e => e.ViewOrder)
				.ThenBy(e => e.Id)
				.Where(filter);

			// Paging applies only when limit is given, with offset defaulting to 0; without limit
			// every match is returned and offset is ignored.
			var entities = limit.HasValue
				? query.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList()
				: query.ToList();

			return Ok(entities);
		}

		public override void Delete(int id)
		{
			// Deleting requires an internal user with edit permission.
			permissionVerificator.VerifyInternalUser("registerRnd#edit");

			var entity = risDbContext.Specialities.Find(id);

			// Verified specialities cannot be deleted; they can only be deactivated.
			if (entity.IsVerified)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotDeleteVerifiedSpeciality);
			}

			// A speciality referenced by any organization speciality row cannot be removed either.
			if (risDbContext.OrganizationSpecialities.Any(e => e.SpecialityId == entity.Id))
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotDeleteSpecialityInGm);
			}

			risDbContext.Specialities.Remove(entity);
			risDbContext.SaveChanges();
		}

		[HttpPut]
		[Route("{id}/Deactive")]
		public IHttpActionResult Deactive(int id)
		{
			// Deactivation is limited to internal users with edit permission, and Single throws
			// when the id does not exist.
			permissionVerificator.VerifyInternalUser("registerRnd#edit");

			var entity = risDbContext.Specialities
				.Include(e => e.ResearchArea)
				.Include(e => e.EducationalQualification)
				.Single(e => e.Id == id);

			// Only verified specialities can be switched off.
			if (!entity.IsVerified)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotDeactiveUnverified);
			}

			entity.IsActive = false;
			risDbContext.SaveChanges();

			// The response uses the same DTO shape as the search, so the caller can replace the
			// row in place.
			List<User> users = emsContext.Users.ToList();

			var result = new SpecialitySearchDto
			{
				Code = entity.Code,
				CreatedByUserId = entity.CreatedByUserId,
				CreatedByUsername = entity.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == entity.CreatedByUserId).Fullname : null,
				CreatedByUsertype = entity.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == entity.CreatedByUserId).UserType : null,
				EducationalQualification = entity.EducationalQualification,
				EducationalQualificationId = entity.EducationalQualificationId,
				Id = entity.Id,
				IsActive = entity.IsActive,
				IsVerified = entity.IsVerified,
				Name = entity.Name,
				ResearchArea = entity.ResearchArea,
				ResearchAreaId = entity.ResearchAreaId,
				CreatedByGroupModificationId = entity.CreatedByGroupModificationId,
				CreatedByGroupModificationNumber = entity.CreatedByGroupModificationId.HasValue
					? risDbContext.GroupModifications
						.SingleOrDefault(s => s.Id == entity.CreatedByGroupModificationId)?.Number
					: null
			};

			return Ok(result);
		}

		[HttpPut]
		[Route("{id}/Active")]
		public IHttpActionResult Active(int id)
		{
			// Mirror of Deactive: internal users with edit permission only, and the speciality
			// must already be verified.
			permissionVerificator.VerifyInternalUser("registerRnd#edit");

			var entity = risDbContext.Specialities
				.Include(e => e.ResearchArea)
				.Include(e => e.EducationalQualification)
				.Single(e => e.Id == id);

			if (!entity.IsVerified)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotActiveUnverified);
			}

			entity.IsActive = true;
			risDbContext.SaveChanges();

			// The response DTO is built the same way as in Deactive, with creator data from the
			// full EMS user list.
			List<User> users = emsContext.Users.ToList();

			var result = new SpecialitySearchDto
			{
				Code = entity.Code,
				CreatedByUserId = entity.CreatedByUserId,
				CreatedByUsername = entity.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == entity.CreatedByUserId).Fullname : null,
				CreatedByUsertype = entity.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == entity.CreatedByUserId).UserType : null,
				EducationalQualification = entity.EducationalQualification,
				EducationalQualificationId = entity.EducationalQualificationId,
				Id = entity.Id,
				IsActive = entity.IsActive,
				IsVerified = entity.IsVerified,
				Name = entity.Name,
				ResearchArea = entity.ResearchArea,
				ResearchAreaId = entity.ResearchAreaId,
				CreatedByGroupModificationId = entity.CreatedByGroupModificationId,
				CreatedByGroupModificationNumber = entity.CreatedByGroupModificationId.HasValue
					? risDbContext.GroupModifications
						.SingleOrDefault(s => s.Id == entity.CreatedByGroupModificationId)?.Number
					: null
			};

			return Ok(result);
		}

		[HttpPut]
		[Route("{id}/Verify")]
		public IHttpActionResult Verify(int id)
		{
			// Verification is limited to internal users with edit permission, and Single throws
			// for an unknown id.
			permissionVerificator.VerifyInternalUser("registerRnd#edit");

			var entity = risDbContext.Specialities
				.Include(e => e.ResearchArea)
				.Include(e => e.EducationalQualification)
				.Single(e => e.Id == id);

			// A speciality can be verified once only, because verification assigns a new code from
			// the counter.
			if (entity.IsVerified)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotVerifyVerified);
			}

			// Verification is refused while any organization speciality refers to this speciality.
			var assignedToGm = risDbContext.OrganizationSpecialities.Any(e => e.SpecialityId == entity.Id);

			if (assignedToGm)
			{
				domainValidator.ThrowErrorMessage(SystemErrorCode.Speciality_CannotVerifySpecialityInGm);
			}

			// GenerateCodeMON saves the counter itself; the code and the verified flag are saved
			// by the next call.
			entity.Code = GenerateCodeMON(entity, risDbContext);
			entity.IsVerified = true;
			risDbContext.SaveChanges();

			// Builds the same DTO as the search endpoint, now carrying the new code.
			List<User> users = emsContext.Users.ToList();

			var result = new SpecialitySearchDto
			{
				Code = entity.Code,
				CreatedByUserId = entity.CreatedByUserId,
				CreatedByUsername = entity.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == entity.CreatedByUserId).Fullname : null,
				CreatedByUsertype = entity.CreatedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == entity.CreatedByUserId).UserType : null,
				EducationalQualification = entity.EducationalQualification,
				EducationalQualificationId = entity.EducationalQualificationId,
				Id = entity.Id,
				IsActive = entity.IsActive,
				IsVerified = entity.IsVerified,
				Name = entity.Name,
				ResearchArea = entity.ResearchArea,
				ResearchAreaId = entity.ResearchAreaId,
				CreatedByGroupModificationId = entity.CreatedByGroupModificationId,
				CreatedByGroupModificationNumber = entity.CreatedByGroupModificationId.HasValue
					? risDbContext.GroupModifications
						.SingleOrDefault(s => s.Id == entity.CreatedByGroupModificationId)?.Number
					: null
			};

			return Ok(result);
		}

		[Route("Export")]
		[HttpPost]
		public IHttpActionResult Export(SpecialityNomenclatureFilter specialityFilter)
		{
			// Both exports are for internal users with read permission only.
			permissionVerificator.VerifyInternalUser("registerRnd#read");

			var query = risDbContext
				.Specialities
				.AsNoTracking()
				.Include(e => e.ResearchArea)
				.Where(specialityFilter);

			// Projects to export rows in the database. Qualification id 4 maps to type 3, 5 maps
			// to 4, and any other id is passed through; MasterSE is 1 only for qualification id 3,
			// so id 3 gives type 3 with MasterSE 1.
			var specialities = query
				.Select(e => new SpecialityAdminSoftExportDto
				{
					Id = e.Id,
					SpecialityId = e.Code,
					SpecialityName = e.Name,
					SpecialityType = e.EducationalQualificationId == 4
						? 3
						: e.EducationalQualificationId == 5
							? 4
							: e.EducationalQualificationId,
					MasterSE = e.EducationalQualificationId == 3 ? 1 : 0,
					SpecialityProfGroup = e.ResearchArea.CodeNumber,
					SpecialityProfArea = e.ResearchArea.CodeNumber.Substring(0,1),
					SpecialityHistories = risDbContext.SpecialityHistories.Where(h => h.SpecialityId == e.Id).OrderByDescending(h => h.ChangeDate).ToList()
				})
				.ToList();
			
			// One sheet whose columns are produced by the listed expressions, each turning a boxed
			// row into a cell and its column name.
			var exportSheets = new List<ExportExcelMultiSheet<ExcelTableTupleReportDto>>()
			{
				new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
				{
					SheetName = "Code Speciality",
					Items = specialities.Cast<object>().ToList(),
					Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>()
					{
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityId,
							ColumnName = "Speciality ID"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityType,
							ColumnName = "Speciality Type"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityName,
							ColumnName = "Speciality Name"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityProfArea,
							ColumnName = "Speciality ProfArea"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityProfGroup,
							ColumnName = "Speciality ProfGroup"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).MasterSE,
							ColumnName = "MasterSE"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).ExportSpecialityHistories,
							ColumnName = "Speciality Name Changes"
						}
					}
				}
			};

			// The workbook is written to the response as the client reads it; disposing the output
			// stream after the copy ends the response body.
			var response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
				{
					using (outputStream)
					{
						await excelProcessor.ExportMultiSheet<ExcelTableTupleReportDto>(exportSheets).CopyToAsync(outputStream);
					}
				})
			};

			response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
			response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");

			response.Content.Headers.ContentDisposition.FileName = "Specialities.xlsx";

			return ResponseMessage(response);
		}

		[Route("ExportByDate")]
		[HttpPost]
		public IHttpActionResult ExportByDate(SpecialityNomenclatureFilter specialityFilter)
		{
			permissionVerificator.VerifyInternalUser("registerRnd#read");

			// Takes active, verified specialities whose creation day falls within the filter's two
			// dates, both ends inclusive; TruncateTime drops the time of day on both sides.
			var specialities = risDbContext
				.Specialities
				.AsNoTracking()
				.Include(e => e.ResearchArea)
				.Where(e =>
					e.IsActive
					&& e.IsVerified
					&& DbFunctions.TruncateTime(e.CreateDate) >= DbFunctions.TruncateTime(specialityFilter.CreatedAfter)
					&& DbFunctions.TruncateTime(e.CreateDate) <= DbFunctions.TruncateTime(specialityFilter.CreatedBefore))
				.Select(e => new SpecialityAdminSoftExportDto
				{
					Id = e.Id,
					SpecialityId = e.Code,
					SpecialityName = e.Name,
					SpecialityType = e.EducationalQualificationId == 4
						? 3
						: e.EducationalQualificationId == 5
							? 4
							: e.EducationalQualificationId,
					MasterSE = e.EducationalQualificationId == 3 ? 1 : 0,
					SpecialityProfGroup = e.ResearchArea.CodeNumber,
					SpecialityProfArea = e.ResearchArea.CodeNumber.Substring(0, 1)
				})
				.ToList();

			// Active or locked commits that have at least one speciality part created or modified
			// within the range, loaded with lot, basic part, accredited areas and each part's
			// speciality, region and statistical code.
			var organizationCommits = risDbContext
				.OrganizationCommits
				.AsNoTracking()
				.Include(e => e.Lot)
				.Include(e => e.OrganizationBasicPart.Entity)
				.Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity))
				.Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.Speciality))
				.Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.NsiRegion))
				.Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.NationalStatisticalInstitute))
				.Where(e =>
					(e.State == OrganizationStates.Active || e.State == OrganizationStates.Locked)
					&& e.OrganizationSpecialityParts
						.Any(s =>
							(DbFunctions.TruncateTime(s.Entity.CreateDate) <= DbFunctions.TruncateTime(specialityFilter.CreatedBefore)
								|| DbFunctions.TruncateTime(s.Entity.ModifyDate) <= DbFunctions.TruncateTime(specialityFilter.CreatedBefore))
								&& (DbFunctions.TruncateTime(s.Entity.CreateDate) >= DbFunctions.TruncateTime(specialityFilter.CreatedAfter)
								|| DbFunctions.TruncateTime(s.Entity.ModifyDate) >= DbFunctions.TruncateTime(specialityFilter.CreatedAfter)))
				)
				.ToList();

			var uSpecialities = new List<UniSpecialityAdminSoftExportDto>();

			foreach (var commit in organizationCommits)
			{
				// Applies the same day-level test in memory, since a matching commit can also hold
				// parts outside the range. A comparison with a null date is false here, so a part
				// with no ModifyDate qualifies only through its CreateDate.
				foreach (var organizationSpecialityPart in commit.OrganizationSpecialityParts
					.Where(s => (s.Entity.CreateDate?.Date <= specialityFilter.CreatedBefore?.Date
							|| s.Entity.ModifyDate?.Date <= specialityFilter.CreatedBefore?.Date)
						&& (s.Entity.CreateDate?.Date >= specialityFilter.CreatedAfter?.Date
							|| s.Entity.ModifyDate?.Date >= specialityFilter.CreatedAfter?.Date)))
				{
					// A part counts as New with its creation date unless its ModifyDate falls
					// within the range. For example, a part created before the range and modified
					// inside it becomes Edit with the modify date. A part created inside the range
					// and modified after it stays New.
					var modifyStatus = "New";
					var modifyDate = organizationSpecialityPart.Entity.CreateDate;

					if (organizationSpecialityPart.Entity.ModifyDate?.Date <= specialityFilter.CreatedBefore?.Date
						&& organizationSpecialityPart.Entity.ModifyDate?.Date >= specialityFilter.CreatedAfter?.Date
						)
					{
						modifyStatus = "Edit";
						modifyDate = organizationSpecialityPart.Entity.ModifyDate;
					}

					var uniAdminSoftSpeciality = new UniSpecialityAdminSoftExportDto
					{
						InitialPartId = organizationSpecialityPart.InitialPartId,
						SpecialityId = organizationSpecialityPart.Entity?.CodeMON,
						UniId = commit.Lot._ACADUniId,
						UniName = GetMainOrganization(commit)?.OrganizationBasicPart?.Entity?.Name,
						UnitId = commit.Lot._ACADFacultyId,
						UnitName = commit.OrganizationBasicPart?.Entity?.Name,
						NsiRegionCode = organizationSpecialityPart.Entity?.NsiRegion?.Code,
						NsiCode = organizationSpecialityPart.Entity?.NationalStatisticalInstitute?.Code,
						ModifyStatus = modifyStatus,
						ModifyDate = modifyDate
					};

					uSpecialities.Add(uniAdminSoftSpeciality);
				}
			}

			// The first sheet repeats the speciality columns of Export without the history column;
			// the second lists one row per matching organization speciality part.
			var exportSheets = new List<ExportExcelMultiSheet<ExcelTableTupleReportDto>>()
			{
				new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
				{
					SheetName = "Code Speciality",
					Items = specialities.Cast<object>().ToList(),
					Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>()
					{
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityId,
							ColumnName = "Speciality ID"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityType,
							ColumnName = "Speciality Type"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityName,
							ColumnName = "Speciality Name"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityProfArea,
							ColumnName = "Speciality ProfArea"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).SpecialityProfGroup,
							ColumnName = "Speciality ProfGroup"
						},
						e => new ExcelTableTupleReportDto()
						{
							CellItem = ((SpecialityAdminSoftExportDto)e).MasterSE,
							ColumnName = "MasterSE"
						}
					}
				},

				new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
					{
						SheetName = "USpec",
						Items = uSpecialities.Cast<object>().ToList(),
						Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>()
						{
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).InitialPartId,
								ColumnName = "Initial Part ID"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).SpecialityId,
								ColumnName = "Speciality ID"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).UniId,
								ColumnName = "Uni ID"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).UniName,
								ColumnName = "Uni Name"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).UnitId,
								ColumnName = "Unit ID"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).UnitName,
								ColumnName = "Unit Name"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).NsiRegionCode,
								ColumnName = "NSI Region Code"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).NsiCode,
								ColumnName = "NSI Code"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).ModifyStatus,
								ColumnName = "Status"
							},
							e => new ExcelTableTupleReportDto()
							{
								CellItem = ((UniSpecialityAdminSoftExportDto)e).ModifyDate,
								ColumnName = "Modification Date"
							}
						}
					}
			};

			// Streams the two-sheet workbook exactly as Export does, under a different file name.
			var response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
				{
					using (outputStream)
					{
						await excelProcessor.ExportMultiSheet<ExcelTableTupleReportDto>(exportSheets).CopyToAsync(outputStream);
					}
				})
			};

			response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
			response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");

			response.Content.Headers.ContentDisposition.FileName = "UniSpecialities.xlsx";

			return ResponseMessage(response);
		}

		private IQueryable<int> GetAccreditedResearchAreas()
		{
			// Lots the current user may act for, including parent lots, as reported by the lot
			// user service.
			IEnumerable<int> lotIds = lotUserService.GetPermitedInstitutionsWithParent();

			// Commits of those lots that are in one of the listed states, have an active basic
			// part and at least one active or locked accredited research area part; only the
			// commit ids are selected.
			var commitIds = risDbContext.OrganizationCommits
				.AsNoTracking()
				.Include(e => e.OrganizationBasicPart.Entity)
				.Include(e => e.OrganizationAccreditedResearchAreaParts
					.Select(s => s.Entity))
				.Where(e =>
					e.OrganizationAccreditedResearchAreaParts.Any(s => s.State == PartStates.Active || s.State == PartStates.Locked)
					&& e.OrganizationBasicPart.Entity.IsActive
					&& lotIds.Contains(e.LotId)
					&& (e.State == OrganizationStates.Active
						|| e.State == OrganizationStates.Locked
						|| e.State == OrganizationStates.Draft
						|| e.State == OrganizationStates.CorrectiveNeeded
						|| e.State == OrganizationStates.Pending))
				.Select(e => e.Id);

			// Research area ids of active accredited parts in those commits. The result is a
			// deferred query, so callers combine it into their own query, and repeated ids do no
			// harm because it is only used with Contains.
			var reserachAreaIds = risDbContext
				.OrganizationAccreditedResearchAreaParts
				.AsNoTracking()
				.Where(e => e.Entity.IsActive && commitIds.Contains(e.CommitId))
				.Select(e => e.Entity.ResearchAreaId);

			return reserachAreaIds;
		}

		private String GenerateCodeMON(Speciality speciality, RisDbContext rndContext)
		{
			// One counter row per research area, matched by the research area id; Single throws if
			// the area has no counter row.
			var counter = rndContext.ResearchAreaSpecialityCounters
				.Single(e => e.Id == speciality.ResearchAreaId);

			// The increment is saved before the code is built, so the number is used up even if
			// the caller later fails outside a transaction.
			counter.Counter = counter.Counter + 1;
			rndContext.SaveChanges();

			int suffix = 1;

			// Needs EducationalQualification and ResearchArea on the passed entity; when the
			// incoming object carries only their ids, they are loaded here.
			if (speciality.EducationalQualification == null)
			{
				speciality.EducationalQualification = rndContext.EducationalQualifications.Find(speciality.EducationalQualificationId);
			}

			if (speciality.ResearchArea == null)
			{
				speciality.ResearchArea = rndContext.Set<ResearchArea>().Find(speciality.ResearchAreaId);
			}

			// The suffix digit comes from the qualification alias; both master aliases share 3,
			// and any other alias keeps the default 1.
			switch (speciality.EducationalQualification.Alias)
			{
				case "profBachelor":
					suffix = 1;
					break;
				case "bachelor":
					suffix = 2;
					break;
				case "masterSecondary":
					suffix = 3;
					break;
				case "masterHigh":
					suffix = 3;
					break;
				case "doctor":
					suffix = 4;
					break;
			}

			// Code is the area CodeNumber, the counter padded to four digits, then the suffix;
			// CodeNumber "52", counter 7 and alias "bachelor" give "5200072". A counter above 9999
			// yields five digits.
			return string.Format("{0}{1}{2}", speciality.ResearchArea.CodeNumber, counter.Counter.ToString().PadLeft(4, '0'), suffix);
		}

		private OrganizationCommit GetMainOrganization(OrganizationCommit currentCommit)
		{
			// Follows OrganizationLotId links upward until a commit has no parent lot, and returns
			// that commit. A null start or a link with no matching commit ends the loop with null.
			// Unlike the walk in Get, this one also accepts the Corrected state.
			while (currentCommit?.OrganizationBasicPart?.Entity?.OrganizationLotId != null)
			{
				currentCommit = risDbContext
					.OrganizationCommits
					.AsNoTracking()
					.Include(e => e.OrganizationBasicPart.Entity)
					.SingleOrDefault(e => (e.State == OrganizationStates.Active
											  || e.State == OrganizationStates.Modification
											  || e.State == OrganizationStates.Draft
											  || e.State == OrganizationStates.CorrectiveNeeded
											  || e.State == OrganizationStates.Corrected
											  || e.State == OrganizationStates.Pending)
											  && e.LotId == currentCommit.OrganizationBasicPart.Entity.OrganizationLotId);
			}

			return currentCommit;
		}
	}
}
