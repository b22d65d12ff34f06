/*
 * Holds the organization search criteria and turns them into one LINQ predicate over
 * OrganizationCommit that a query provider can translate. GetPredicate starts from an always-true
 * expression and ANDs one clause for each criterion that is set. Blank or whitespace strings, null
 * nullables, false flags and an empty lot-id list add no clause, so an all-default filter matches
 * every commit. The lambdas capture this, so the provider reads the property values when the query
 * is translated, but which clauses exist is fixed when GetPredicate runs.
 */
using LanriZa.Infrastructure.Linq;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.OrganizationModule.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace LanriZa.OrganizationModule.Dtos
{
	public class OrganizationFilterDto
	{
		public int Offset { get; set; }

		public int Limit { get; set; }

		public string OrganizationName { get; set; }

		public bool ShowOnlyFaculties { get; set; }

		public string OrganizationKeywords { get; set; }

		public string OrganizationDescription { get; set; }

		public string Equipment { get; set; }

		public string Uic { get; set; }

		public string FirstLetter { get; set; }

		public int? ResearchAreaId { get; set; }

		public int? KidCodeId { get; set; }

		public int? OrganizationTypeId { get; set; }

		public int? LotNumber { get; set; }

		public bool? ShowInactive { get; set; }

		public int? OwnershipTypeId { get; set; }

		public int? DistrictId { get; set; }

		public int? MunicipalityId { get; set; }

		public int? SettlementId { get; set; }

		public bool ShowWithEquipment { get; set; }

		public ICollection<int?> ProjectCommitIds { get; set; }

		public ICollection<int?> OrganizationLotIds { get; set; }

		public int? AccreditedResearchAreaId { get; set; }

		public string SpecialityName { get; set; }

		public int? SpecialityNsiRegionId { get; set; }

		public int? SpecialityNsiId { get; set; }

		public int? SpecialityEducationalFormId { get; set; }

		public int? SpecialityEducationalQualificationId { get; set; }

		public decimal? SpecialityDuration { get; set; }

		public string CodeMON { get; set; }

		public OrganizationFilterDto()
		{
			// Both lists start empty so GetPredicate can call Any() on OrganizationLotIds without
			// a null check; setting that property to null would make GetPredicate throw.
			this.ProjectCommitIds = new List<int?>();
			this.OrganizationLotIds = new List<int?>();
		}

		public Expression<System.Func<OrganizationCommit, bool>> GetPredicate()
		{
			Expression<System.Func<OrganizationCommit, bool>> expression = PredicateBuilder.True<OrganizationCommit>();
			if (!string.IsNullOrWhiteSpace(this.OrganizationName))
			{
				// The search term is trimmed and lowercased to match the trimmed, lowercased Name
				// and NameAlt selectors, so "  Institute " matches a stored "INSTITUTE of X".
				expression = expression.AndOrStringContains(new List<Expression<System.Func<OrganizationCommit, string>>>
				{
					e => e.OrganizationBasicPart.Entity.Name.Trim().ToLower(),
					e => e.OrganizationBasicPart.Entity.NameAlt.Trim().ToLower()
				}, this.OrganizationName.Trim().ToLower());
				// ShowOnlyFaculties only applies when a name is given: false keeps organizations
				// with no OrganizationLotId, true keeps only those that have one.
				if (!this.ShowOnlyFaculties)
				{
					expression = expression.And(s => !s.OrganizationBasicPart.Entity.OrganizationLotId.HasValue);
				}
				else
				{
					expression = expression.And(s => s.OrganizationBasicPart.Entity.OrganizationLotId.HasValue);
				}
			}
			if (!string.IsNullOrWhiteSpace(this.OrganizationKeywords))
			{
				// Keywords and description terms are passed as typed, not trimmed or lowercased,
				// so their case matching depends on the database.
				expression = expression.AndOrStringContains(new List<Expression<System.Func<OrganizationCommit, string>>>
				{
					e => e.OrganizationAdditionalPart.Entity.KeyWords,
					e => e.OrganizationAdditionalPart.Entity.KeyWordsAlt
				}, this.OrganizationKeywords);
			}
			if (!string.IsNullOrWhiteSpace(this.OrganizationDescription))
			{
				expression = expression.AndOrStringContains(new List<Expression<System.Func<OrganizationCommit, string>>>
				{
					e => e.OrganizationAdditionalPart.Entity.ActivityDescription,
					e => e.OrganizationAdditionalPart.Entity.ActivityDescriptionAlt
				}, this.OrganizationDescription);
			}
			if (!string.IsNullOrWhiteSpace(this.Equipment))
			{
				// Matches a commit with at least one equipment part whose name contains the text.
				expression = expression.And(e => e.EquipmentParts.Any(s => s.Entity.Name.Contains(this.Equipment)));
			}
			if (!string.IsNullOrWhiteSpace(this.Uic))
			{
				expression = expression.AndStringContains(e => e.OrganizationBasicPart.Entity.Uic, this.Uic);
			}
			if (this.OrganizationLotIds.Any())
			{
				// Matches any commit whose LotId is in the list, for example ids {3, 7} keep
				// commits of lots 3 and 7.
				expression = expression.And(e => this.OrganizationLotIds.Contains(e.LotId));
			}
			if (this.LotNumber.HasValue)
			{
				// Value is safe here because the clause is only added after the HasValue check.
				expression = expression.And(e => e.Lot.Number == this.LotNumber.Value);
			}
			if (this.OrganizationTypeId.HasValue)
			{
				expression = expression.And(e => e.OrganizationBasicPart.Entity.OrganizationTypeId == this.OrganizationTypeId);
			}
			if (this.OwnershipTypeId.HasValue)
			{
				expression = expression.And(e => e.OrganizationFinancingInformationPart.Entity.OwnershipTypeId == this.OwnershipTypeId);
			}
			if (this.DistrictId.HasValue)
			{
				expression = expression.And(e => e.OrganizationCorrespondencePart.Entity.DistrictId == this.DistrictId);
			}
			if (this.MunicipalityId.HasValue)
			{
				expression = expression.And(e => e.OrganizationCorrespondencePart.Entity.MunicipalityId == this.MunicipalityId);
			}
			if (this.SettlementId.HasValue)
			{
				expression = expression.And(e => e.OrganizationCorrespondencePart.Entity.SettlementId == this.SettlementId);
			}
			if (this.ShowWithEquipment)
			{
				// True requires at least one equipment part; false adds no restriction and does
				// not exclude organizations that have equipment.
				expression = expression.And(e => e.EquipmentParts.Any());
			}
			if (this.ResearchAreaId.HasValue)
			{
				expression = expression.And(e => e.OrganizationAdditionalPart.Entity.OrganizationResearchAreas.Any(s => s.ResearchAreaId == this.ResearchAreaId));
			}
			if (this.ShowInactive.HasValue)
			{
				// The flag is inverted: true keeps only inactive organizations (IsActive false),
				// false keeps only active ones, and null keeps both.
				expression = expression.And(e => e.OrganizationBasicPart.Entity.IsActive == !this.ShowInactive);
			}
			if (this.AccreditedResearchAreaId.HasValue)
			{
				expression = expression.And(e => e.OrganizationAccreditedResearchAreaParts.Any(s => s.Entity.ResearchAreaId == this.AccreditedResearchAreaId));
			}
			if (!string.IsNullOrWhiteSpace(this.SpecialityName))
			{
				// Each speciality criterion runs its own Any, so different criteria may be met by
				// different speciality parts of one organization; a name matched by one speciality
				// and a region by another still passes.
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.Name.Contains(this.SpecialityName)));
			}
			if (!string.IsNullOrWhiteSpace(this.CodeMON))
			{
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.CodeMON.Contains(this.CodeMON)));
			}
			if (this.SpecialityNsiRegionId.HasValue)
			{
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.NsiRegionId == this.SpecialityNsiRegionId));
			}
			if (this.SpecialityNsiId.HasValue)
			{
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.NationalStatisticalInstituteId == this.SpecialityNsiId));
			}
			if (this.SpecialityEducationalQualificationId.HasValue)
			{
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.EducationalQualificationId == this.SpecialityEducationalQualificationId));
			}
			if (this.SpecialityEducationalFormId.HasValue)
			{
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.EducationalFormId == this.SpecialityEducationalFormId));
			}
			if (this.SpecialityDuration.HasValue)
			{
				expression = expression.And(e => e.OrganizationSpecialityParts.Any(s => s.Entity.Duration == this.SpecialityDuration));
			}
			// The result is a single expression; paging with Offset and Limit is not part of it.
			return expression;
		}
	}
}
