/*
 * Builds raw SQL text for listing and counting GroupModification rows. GetFilterQuery and
 * GetCountQuery both start from a head template, append six left joins made from joinTemplate (one
 * per lot type 1 to 6), then add a where clause from GetPredicate. The listing query also adds
 * date ordering and an offset/fetch page. The derived-table aliases passed to joinTemplate
 * (Organization, Complex and so on) are the names that selectTemplate's case expressions and the
 * predicate refer to, so these must be changed together.
 */
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using System.Linq;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule
{
	/// <summary>
	/// Клас за изграждане на заявки за набор от обединявания
	/// </summary>
	public static class GroupModificationQueryProvider
    {
		#region Константи
		/// <summary>
		/// {0} is both the table-name prefix and the alias of the derived table, {1} is the LotType
		/// value the join is limited to, and {2} is the SQL expression used as Uic. The max(t.Id)
		/// grouped by LotId keeps only the newest commit per lot. For example, ("Complex", 4, "''")
		/// reads from ComplexCommit, joins on Complex.LotId = gm.LotId and gm.LotType = 4, and
		/// yields an empty Uic.
		/// </summary>
		public static readonly string joinTemplate = @"
			left join(select
				c.Id as CommitId, 
				l.Number as LotNumber, 
				l.Id as LotId, 
				b.Name as Name, 
				{2} as Uic
			from(select max(t.Id) as Id from {0}Commit t group by t.LotId) tt
			inner join {0}Commit c on tt.Id = c.Id
			inner join {0}Lot l on c.LotId = l.Id
			inner join {0}BasicPart p on c.Id = p.Id
			inner join {0}Basic b on p.EntityId = b.Id) {0}
			on {0}.LotId = gm.LotId and gm.LotType = {1}";

		/// <summary>
		/// Has no joins or filter of its own; GetCountQuery appends the same joins and where clause
		/// as the listing, so the count and the list use the same conditions.
		/// </summary>
		public static readonly string countTemplate = @"select COUNT(*) from GroupModification gm";
		public static readonly string filterTemplate = @" where {0}";
		/// <summary>
		/// {0} receives "asc" or "desc".
		/// </summary>
		public static readonly string ordering = " order by gm.InitialDate {0}";
		/// <summary>
		/// SQL Server offset/fetch needs an order by before it, which is why ordering is appended
		/// first.
		/// </summary>
		public static readonly string paginationTemplate = " offset {0} rows fetch next {1} rows only";

		/// <summary>
		/// The join condition includes gm.LotType = n, so only the alias for a row's own type can
		/// match and the others are null; each case picks that alias. Name is built as "LotNumber -
		/// Name Uic", so lot 12 named X with Uic 123 gives "12 - X 123". For Complex the Uic is '',
		/// which leaves a trailing space. A LotType outside 1 to 6 yields null LotId, CommitId and
		/// Name.
		/// </summary>
		public static readonly string selectTemplate = @"
			select 
				gm.Id,
				gm.LotType,
				gm.UserId,
				gm.AdministratedByUserId,
				gm.Number,
				gm.State,
				gm.InitialDate,
				gm.FinishDate,
				LotId =
					case 
						when gm.LotType = 1 then Organization.LotId
						when gm.LotType = 2 then FinancingOrganization.LotId
						when gm.LotType = 3 then FinancedOrganization.LotId
						when gm.LotType = 4 then Complex.LotId
						when gm.LotType = 5 then FinancedPerson.LotId
						when gm.LotType = 6 then Scientist.LotId
					end,
				CommitId =
					case 
						when gm.LotType = 1 then Organization.CommitId
						when gm.LotType = 2 then FinancingOrganization.CommitId
						when gm.LotType = 3 then FinancedOrganization.CommitId
						when gm.LotType = 4 then Complex.CommitId
						when gm.LotType = 5 then FinancedPerson.CommitId
						when gm.LotType = 6 then Scientist.CommitId
					end,
				[Name] =
					case 
						when gm.LotType = 1 then CONVERT(nvarchar(max),Organization.LotNumber) + ' - ' + Organization.Name + ' ' + Organization.Uic
						when gm.LotType = 2 then CONVERT(nvarchar(max),FinancingOrganization.LotNumber) + ' - ' + FinancingOrganization.Name + ' ' + FinancingOrganization.Uic
						when gm.LotType = 3 then CONVERT(nvarchar(max),FinancedOrganization.LotNumber) + ' - ' + FinancedOrganization.Name + ' ' + FinancedOrganization.Uic
						when gm.LotType = 4 then CONVERT(nvarchar(max),Complex.LotNumber) + ' - ' + Complex.Name + ' ' + Complex.Uic
						when gm.LotType = 5 then CONVERT(nvarchar(max),FinancedPerson.LotNumber) + ' - ' + FinancedPerson.Name + ' ' + FinancedPerson.Uic
						when gm.LotType = 6 then CONVERT(nvarchar(max),Scientist.LotNumber) + ' - ' + Scientist.Name + ' ' + Scientist.Uic
					end
			from GroupModification gm";
		#endregion
		#region Методи
		#region Методи за филтриране
		/// <summary>
		/// Метод, предоставящ заявка за филтриране по филтър
		/// </summary>
		/// <param name="filter">Филтър</param>
		/// <returns></returns>
		public static string GetFilterQuery(GroupModificationFilter filter)
        {
			// The pieces must stay in this order: joins before where, and order by before
			// offset/fetch. IsAscendingByDate, Offset and Limit are read from filter here, so
			// callers must pass a non-null filter even though GetPredicate accepts null.
			return 
				selectTemplate
				+ string.Format(joinTemplate, "Organization", 1, "b.Uic")
				+ string.Format(joinTemplate, "FinancingOrganization", 2, "b.Uic")
				+ string.Format(joinTemplate, "FinancedOrganization", 3, "b.Uic")
				+ string.Format(joinTemplate, "Complex", 4, "''")
				+ string.Format(joinTemplate, "FinancedPerson", 5, "b.Uic")
				+ string.Format(joinTemplate, "Scientist", 6, "b.Uic")
				+ string.Format(filterTemplate, GetPredicate(filter))
				+ string.Format(ordering, filter.IsAscendingByDate ? "asc" : "desc")
				+ string.Format(paginationTemplate, filter.Offset, filter.Limit);
		}

		/// <summary>
		/// Метод, предоставящ заявка за преброяване
		/// </summary>
		/// <param name="filter">Филтър</param>
		/// <returns></returns>
		public static string GetCountQuery(GroupModificationFilter filter)
        {
			// The joins are kept even without selected columns because the predicate can refer to
			// Organization.Commitid. Without paging, the result counts every matching row rather
			// than one page.
			return 
				countTemplate
				+ string.Format(joinTemplate, "Organization", 1, "b.Uic")
				+ string.Format(joinTemplate, "FinancingOrganization", 2, "b.Uic")
				+ string.Format(joinTemplate, "FinancedOrganization", 3, "b.Uic")
				+ string.Format(joinTemplate, "Complex", 4, "''")
				+ string.Format(joinTemplate, "FinancedPerson", 5, "b.Uic")
				+ string.Format(joinTemplate, "Scientist", 6, "b.Uic")
				+ string.Format(filterTemplate, GetPredicate(filter));
        }

		/// <summary>
		/// Метод, предоставящ предикат за заявката по филтъра
		/// </summary>
		/// <param name="filter">Филтър</param>
		/// <returns></returns>
		public static string GetPredicate(GroupModificationFilter filter)
        {
			// Starting from "1=1" lets every condition be appended as " AND ..."; with no
			// conditions, the where clause matches all rows.
			var predicate = "1=1";

			if (filter == null)
			{
				// Replacing null with a new filter lets the checks below read its members; this
				// affects only this local variable, not the caller's.
				filter = new GroupModificationFilter();
			}

			if (filter.LotType != null)
			{
				// The enum is written as its integer value and compared with gm.LotType.
				predicate += " AND gm.LotType=" + ((int)filter.LotType).ToString();

				// This if controls only the following if, so ModifiedParts is inspected only for
				// ScientificOrganization, while the LotId check below applies to any set lot type.
				if(filter.LotType == LotType.ScientificOrganization)
				if (filter.ModifiedParts.Any())
				{
					// Produces "Organization.Commitid in ( q1 intersect q2 ... )". Each subquery
					// takes, per lot, the newest OrganizationCommit of this group modification
					// (correlated on gm.id) and keeps it only if a part of that kind has State 3
					// or 6. Intersecting means a commit must satisfy every requested part; [Basic,
					// Speciality] gives "in ( basic intersect speciality )".
					predicate += @" AND Organization.Commitid in ( ";

					for(int i = 0; i < filter.ModifiedParts.Count; i++)
					{
						if (filter.ModifiedParts[i] == ModifiedPartEnum.Basic)
						{
							predicate += @" select oc.Id from OrganizationCommit oc
											left join OrganizationBasicPart obp on oc.id = obp.Id
											left join OrganizationBasic ob on ob.Id = obp.EntityId
											where oc.Id in (
													select max(Id) from OrganizationCommit
													where OrganizationCommit.LotId = oc.LotId and GroupModificationId = gm.id
												) and (obp.State = 3 or obp.State = 6)";
						}
						if(filter.ModifiedParts[i] == ModifiedPartEnum.AcreditedResearchArea)
						{
							predicate += @" select oc.id from OrganizationCommit oc
											left join OrganizationAccreditedResearchAreaPart oarap
												on oc.id = oarap.commitId
											left join OrganizationAccreditedResearchArea oara
												on oara.Id = oarap.EntityId
											where oc.Id in (
													select max(Id) from OrganizationCommit
													where OrganizationCommit.LotId = oc.LotId and GroupModificationId = gm.id
												) and (oarap.State = 3 or oarap.State = 6)";
						}
						// Speciality and DocPrograms split on EducationalQualification alias
						// 'doctor': this branch keeps specialities that are not 'doctor' or have
						// no qualification, and DocPrograms keeps only 'doctor'.
						if(filter.ModifiedParts[i] == ModifiedPartEnum.Speciality)
						{
							predicate += @" select oc.id from OrganizationCommit oc
											left join OrganizationSpecialityPart osp
												on oc.id = osp.commitId
											left join OrganizationSpeciality os
												on os.Id = osp.EntityId
											left join EducationalQualification eq
												on eq.id = os.EducationalQualificationId
											where (eq.Alias <> 'doctor' or os.EducationalQualificationId is null) and oc.Id in (
													select max(Id) from OrganizationCommit
													where OrganizationCommit.LotId = oc.LotId and GroupModificationId = gm.id ) and (osp.State = 3 or osp.State = 6)";
						}
						if(filter.ModifiedParts[i] == ModifiedPartEnum.DocPrograms)
						{
							predicate += @" select oc.id from OrganizationCommit oc
											left join OrganizationSpecialityPart osp
												on oc.id = osp.commitId
											left join OrganizationSpeciality os
												on os.Id = osp.EntityId
											left join EducationalQualification eq
												on eq.id = os.EducationalQualificationId
											where eq.Alias = 'doctor' and oc.Id in (
													select max(Id) from OrganizationCommit
													where OrganizationCommit.LotId = oc.LotId and GroupModificationId = gm.id ) and (osp.State = 3 or osp.State = 6)";
						}

						// Places intersect only between subqueries; three parts give two
						// intersects.
						if(filter.ModifiedParts.Count - 1 != i)
						{
							predicate += " intersect ";						
						}
					}

					predicate += @" )";

				}

				if (filter.LotId != null)
				{
					// Nested under the LotType check, so a LotId without a LotType is ignored.
					predicate += " AND gm.LotId=" + filter.LotId.Value.ToString();
				}
			}

			if (filter.State != null)
			{
				predicate += " AND gm.State=" + ((int)filter.State).ToString();
			}

			if (filter.UserId != null)
			{
				predicate += " AND gm.UserId=" + filter.UserId.Value.ToString();
			}
			if (filter.AdministratedByUserId != null)
			{
				predicate += $" AND gm.AdministratedByUserId={filter.AdministratedByUserId.Value}";
			}
			if (filter.GroupModificationId != null)
			{
				// The GroupModificationId value is matched against gm.Number, not gm.Id.
				predicate += " AND gm.Number=" + filter.GroupModificationId.Value.ToString();
			}
			if (filter.SubmissionDateFrom != null)
			{
				// Only the date part is used, so "to" covers the whole of that day.
				predicate += " AND gm.InitialDate >= CAST('" + filter.SubmissionDateFrom.Value.ToString("yyyy-MM-dd") + "' AS DATETIME2)";
			}

			// From is inclusive from midnight of its day, and this bound is exclusive at midnight
			// of the day after To, giving the half-open range [From, To + 1 day).
			if (filter.SubmissionDateTo != null)
			{
				predicate += " AND gm.InitialDate < CAST('" + filter.SubmissionDateTo.Value.AddDays(1).ToString("yyyy-MM-dd") + "' AS DATETIME2)";
			}

			// The ids are joined with ", " into an in list, so 4 and 7 give "gm.UserId in (4, 7)".
			if (filter.HasOnlyInActiveAuthorizedRepresentatives)
			{
				// With an empty id list no record can match.
				if (filter.InActiveAuthorizedRepresentativeUserIds.Any())
					predicate += " AND gm.UserId in (" + string.Join(", ", filter.InActiveAuthorizedRepresentativeUserIds) + ")";
				else
					predicate += " AND 1=0";
            }

			// Returned without the "where" keyword; the callers wrap it with filterTemplate.
			return predicate;
        }
		#endregion
		#endregion
	}
}
