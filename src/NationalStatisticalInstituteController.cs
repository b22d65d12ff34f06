/*
 * A web API controller for a levelled nomenclature whose records carry parent and root links, a
 * ForDoctors flag and educational qualification links. Reads go through the inherited repository
 * without change tracking. GetFiltered writes an action workflow entry before it queries. Post
 * validates the input, inserts the record and its links into SQL Server with Dapper, and copies
 * the record into PostgreSQL under the same id. EditNsiEducationalQualifications only adds links;
 * it never removes or updates them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using Dapper;
using Npgsql;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Linq;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Dtos;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ActionWorkflows.Models;

namespace LanriZa
{
	[RoutePrefix("api/Nomenclature/NationalStatisticalInstitute")]
	public class NationalStatisticalInstituteController : NomenclatureController<NationalStatisticalInstitute>
	{
		/// <summary>
		/// Kept alongside the base repository so that Post, Get(int) and
		/// EditNsiEducationalQualifications can reach the DbSets directly.
		/// </summary>
		private readonly RisDbContext risDbContext;
		private readonly DomainValidator domainValidator;
		private readonly PermissionVerificator permissionVerificator;
		private readonly ActionWorkflowService actionWorkflowService;

		public NationalStatisticalInstituteController(RisDbContext context,
			DomainValidator domainValidator, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService, IViewOrderService<NationalStatisticalInstitute> viewOrderService)
			: base(context, viewOrderService)
		{
			this.risDbContext = context;
			this.domainValidator = domainValidator;
			this.permissionVerificator = permissionVerificator;
			this.actionWorkflowService = actionWorkflowService;
		}

		[HttpPost]
		[Route("Filtered")]
		public IHttpActionResult GetFiltered(NsiNomenclatureFilter nsiFilter)
		{
			// Access is checked before anything else, so a refused caller leaves no workflow
			// entry.
			this.permissionVerificator.VerifyUserTypeOrPermission("registerRnd#read", "rndSpecialityUser");

			// A missing body becomes a default filter, and paging then uses that filter's default
			// Offset and Limit.
			if (nsiFilter == null)
			{
				nsiFilter = new NsiNomenclatureFilter();
			}

			// Цел генериране на протокол за преглед на НСИ
			var option = new ActionWorkflow()
			{
				Note = "Nsi:GetFiltered: Преглед на НСИ"
			};
			// Each call records one workflow entry, created before the query runs.
			this.actionWorkflowService.Create(option);

			// This stays an unexecuted query and is only used as a subquery in the two statements
			// below.
			var query = this.repository.AsNoTracking().Where(nsiFilter);

            var temp = this.repository.AsNoTracking().Include(e => e.NsiEducationalQualifications.Select(s => s.EducationalQualification));

			// The result includes rows that match the filter and also the parent and root of each
			// match. For example, a match with ParentId 10 and RootId 1 also brings in rows 10 and
			// 1. The total is counted before paging, so it covers all pages.
			var total = temp.Where(e => query.Any(s => e.Id == s.Id || e.Id == s.ParentId || e.Id == s.RootId)).Count();
			        // Sorting by Code and then Name gives Skip and Take a stable order between
			        // pages.
			        var list = temp.Where(e => query.Any(s => e.Id == s.Id || e.Id == s.ParentId || e.Id == s.RootId))
						.OrderBy(e => e.Code)
						.ThenBy(e => e.Name)
						.Skip(nsiFilter.Offset)
						.Take(nsiFilter.Limit)
						.ToList();

			return Ok(new
			{
				total,
				condensedNsiNomenclatures = list
			});
		}

		public override IHttpActionResult Post(NationalStatisticalInstitute entity)
		{
			this.permissionVerificator.VerifyInternalUser("registerRnd#edit");

			// A record must have both a ParentId and a RootId, so Post cannot create a top-level
			// entry.
			if (string.IsNullOrWhiteSpace(entity.Name) || string.IsNullOrWhiteSpace(entity.Code) || !entity.ParentId.HasValue || !entity.RootId.HasValue)
			{
				this.domainValidator.ThrowErrorMessage(SystemErrorCode.Nsi_RequiredFields);
			}

			// Codes are compared after trimming and only within the same ForDoctors value, so one
			// code can exist once for each value.
			if (this.risDbContext.NationalStatisticalInstitutes.Any(e => e.Code.Trim() == entity.Code.Trim() && e.ForDoctors == entity.ForDoctors))
			{
				this.domainValidator.ThrowErrorMessage(SystemErrorCode.Nsi_Exists);
			}

			// At least one qualification link is required, and every link must name a
			// qualification.
			if (!entity.NsiEducationalQualifications.Any()
				|| entity.NsiEducationalQualifications.Any(e => e.EducationalQualificationId == null))
			{
				this.domainValidator.ThrowErrorMessage(SystemErrorCode.Nsi_EducationalQualificationsRequired);
			}

			using (IDbConnection connectionNew = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
			{
				using (IDbConnection connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
				{
					// Both connections are opened before any transaction begins.
					connection.Open();
					connectionNew.Open();

					entity.IsActive = true;
					// Level is forced to 3 whatever the caller sent, and IsActive is forced to
					// true.
					entity.Level = 3;

					using (var transaction = connection.BeginTransaction())
					{
						// Create National Statistical Institute
						string insertNsiSQL = @"INSERT INTO NationalStatisticalInstitute(Code, Name, ParentId, RootId, Level, IsActive, Version, ForDoctors) values 
																(@code, @name, @parentid, @rootid, @level, @isactive, @version, @fordoctors);
													 SELECT CAST(SCOPE_IDENTITY() as int)";

						// SCOPE_IDENTITY returns the id generated by this insert. That id becomes
						// the key for the qualification links and for the PostgreSQL copy.
						int nsiId = connection.Query<int>(insertNsiSQL, new
						{
							code = entity.Code.Trim(),
							name = entity.Name.Trim(),
							parentid = entity.ParentId,
							rootid = entity.RootId,
							level = entity.Level,
							isactive = entity.IsActive,
							version = 0,
							fordoctors = entity.ForDoctors
						}, transaction, true).Single();

						// Add educational qualifications
						string qualificationsSql = @"INSERT INTO NsiEducationalQualification(NationalStatisticalInstituteId, EducationalQualificationId, Version) values 
																(@nationalstatisticalinstituteid, @educationalqualificationid, @version);";

						// Each link is inserted as sent inside the same SQL Server transaction, so
						// duplicate entries in the list are inserted as duplicates.
						foreach (var e in entity.NsiEducationalQualifications)
						{
							connection.Execute(qualificationsSql, new
							{
								nationalstatisticalinstituteid = nsiId,
								educationalqualificationid = e.EducationalQualificationId,
								version = 0
							}, transaction);
						}

						using (var transactionNew = connectionNew.BeginTransaction())
						{
							string insertNsiSQLNew = @"INSERT INTO NationalStatisticalInstitute(id, code, name, parentid, rootid, level, isactive, version, fordoctors) values 
																(@id, @code, @name, @parentid, @rootid, @level, @isactive, @version, @fordoctors);";

							// The PostgreSQL row reuses the SQL Server id so that both databases
							// share the key.
							connectionNew.Execute(insertNsiSQLNew, new
							{
								id = nsiId,
								code = entity.Code.Trim(),
								name = entity.Name.Trim(),
								parentid = entity.ParentId,
								rootid = entity.RootId,
								level = entity.Level,
								isactive = entity.IsActive,
								version = 0,
								fordoctors = entity.ForDoctors
							}, transactionNew);

							// The PostgreSQL commit runs inside the SQL Server transaction. The
							// SQL Server commit therefore only happens after the copy has been
							// committed.
							transactionNew.Commit();
						}

						transaction.Commit();

						// The record is read back after the commit so that the response shows the
						// stored row. Single throws if the row cannot be found.
						var result = this.repository.Single(e => e.Id == nsiId);
						return Ok(result);
					}
				}
			}
		}

		public override IHttpActionResult Get(
			string textFilter = null,
			int? limit = null,
			int? offset = null,
			bool getOnlyChild = false,
			int? organizationLotId = null,
			int? level = null,
			int? parentId = null,
			string alias = null,
			bool excludeAlias = false,
			NSIQualificationType? nsiQualificationType = null,
			int? groupModificationId = null)
		{
			// The predicate starts as always-true, and each filter that is supplied is ANDed onto
			// it.
			Expression<Func<NationalStatisticalInstitute, bool>> predicate = PredicateBuilder.True<NationalStatisticalInstitute>();

			if (!string.IsNullOrWhiteSpace(textFilter))
			{
				var selectors = new List<Expression<Func<NationalStatisticalInstitute, string>>>() {
					e => e.Name,
					e => e.Code
				};

				// The text may match either Name or Code.
				predicate = predicate.AndOrStringContains(selectors, textFilter);
			}

			if (level != null)
			{
				predicate = predicate.And(e => e.Level == level);
			}

			if (parentId != null)
			{
				predicate = predicate.And(e => e.ParentId == parentId);
			}

			if (nsiQualificationType != null)
			{
				// Doctors keeps rows with ForDoctors true. HighSchool keeps rows where it is null
				// or false. Any other value adds no condition.
				if (nsiQualificationType == NSIQualificationType.Doctors)
				{
					predicate = predicate.And(e => e.ForDoctors == true);
				}
				else if(nsiQualificationType == NSIQualificationType.HighSchool)
				{
					predicate = predicate.And(e => e.ForDoctors == null || e.ForDoctors == false);
				}
			}

			// Inactive records are never returned, whatever filters were passed.
			predicate = predicate.And(e => e.IsActive);

			var temp = this.repository.AsNoTracking().Include(e => e.Parent).OrderBy(e => e.Id).Where(predicate);

			// Paging applies only when a limit is given, and offset defaults to 0. For example,
			// limit 20 with no offset returns the first 20 rows by Id. With no limit, every
			// matching row is returned.
			var res = limit != null ? temp.Skip(offset.HasValue ? offset.Value : 0).Take(limit.Value).ToList() : temp.ToList();

			return Ok(res);
		}

		public override IHttpActionResult Get(int id)
		{
			this.permissionVerificator.VerifyInternalUser("registerRnd#read");

			// The parent and grandparent are loaded as well. Single throws when the id does not
			// exist.
			var res = risDbContext.NationalStatisticalInstitutes.AsNoTracking().Include(e => e.Parent.Parent).Include(e => e.NsiEducationalQualifications.Select(s => s.EducationalQualification))
				.Single(e => e.Id == id);

			return Ok(res);
		}

		[HttpPut]
		[Route("{id:int}/Collection")]
		public IHttpActionResult EditNsiEducationalQualifications(int id, [FromBody] List<NsiEducationalQualification> nsiEducationalQualifications)
		{
			this.permissionVerificator.VerifyInternalUser("registerRnd#edit");

			if (!nsiEducationalQualifications.Any()
				|| nsiEducationalQualifications.Any(e => e.EducationalQualificationId == null))
			{
				this.domainValidator.ThrowErrorMessage(SystemErrorCode.Nsi_EducationalQualificationsRequired);
			}

			// This query is not materialized, so the Any below queries the database once per
			// incoming item.
			var originalCollection = this.risDbContext.NsiEducationalQualifications.AsNoTracking().Where(e => e.NationalStatisticalInstituteId == id);

			// An incoming item counts as new when no stored link for this record has its Id.
			var addedItems = nsiEducationalQualifications
				.Where(newItem => !originalCollection.Any(originalItem => originalItem.Id == newItem.Id))
				.ToList();

			addedItems.ForEach(e =>
			{
				e.NationalStatisticalInstituteId = id;
				// Clearing the navigation property keeps AddRange from also adding the referenced
				// qualification as a new entity.
				e.EducationalQualification = null;
			});

			this.risDbContext.NsiEducationalQualifications.AddRange(addedItems);

			this.risDbContext.SaveChanges();

			return Ok();
		}

		[HttpGet]
		[Route("ByChildCode")]
		public IHttpActionResult GetByChildCode(string childCode)
		{
			// Codes shorter than four characters return an empty success rather than an error.
			if (string.IsNullOrWhiteSpace(childCode) || childCode.Trim().Length < 4)
			{
				return Ok();
			}

			// The first four characters of the trimmed code are taken as the level-2 parent code,
			// so "ABCD12" looks up "ABCD".
			var parentCode = childCode.Trim().Substring(0, 4);

			// SingleOrDefault returns null when nothing matches and throws when more than one row
			// matches.
			var result = repository.AsNoTracking().Include(e => e.Parent).SingleOrDefault(e => e.Code.Trim() == parentCode && e.Level == 2);

			return Ok(result);
		}
	}
}
