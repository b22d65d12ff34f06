/*
 * Plain data classes with no behaviour: one flattened row describing an organization lot at a
 * given commit, and one describing an organization speciality together with its accreditation
 * dates.
 */
using AbInfrastructure.Register;
using System;

namespace LanriZa.Lots.OrganizationModule.Services
{
    public class OrganizationView
    {
        /// <summary>
        /// LotId and CommitId name the lot and the particular commit whose data fills the row.
        /// </summary>
        public int LotId { get; set; }
        public int CommitId { get; set; }
        public int? ParentLotId { get; set; }
        public int LotNumber { get; set; }
        public string Uic { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationNameAlt { get; set; }
        /// <summary>
        /// State holds a plain number, unlike SpecialityView.State, which is typed as PartState.
        /// </summary>
        public int State { get; set; }
        public string OrganizationTypeName { get; set; }
        public int? OrganizationTypeId { get; set; }
        public bool IsActive { get; set; }
        public bool IsRas { get; set; }
        public int? SettlementId { get; set; }
        public int? MunicipalityId { get; set; }
        public int? DistrictId { get; set; }
        public string OwnershipTypeName { get; set; }
    }

    public class SpecialityView
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public string Name { get; set; }
        public DateTime? CreateDate { get; set; }
        public bool IsActive { get; set; }
        public int InstitutionId { get; set; }
        public int? NsiRegionId { get; set; }
        public int? NationalStatisticalInstituteId { get; set; }
        public int? ResearchAreaId { get; set; }
        public string ResearchAreaCode { get; set; }
        public int? EducationalQualificationId { get; set; }
        public int? EducationalFormId { get; set; }
        public decimal? Duration { get; set; }
        public bool IsAccredited { get; set; }
        public bool IsRegulated { get; set; }
        public bool IsForCadets { get; set; }
        public string CodeMON { get; set; }
        /// <summary>
        /// Nullable, so a view can carry no part state at all.
        /// </summary>
        public PartState? State { get; set; }
        /// <summary>
        /// Starts as an empty list, so readers can iterate it without a null check unless it is set
        /// to null.
        /// </summary>
        public System.Collections.Generic.List<Models.Parts.OrganizationSpecialityAccreditedDate> SpecialityAccreditedDates { get; set; } = new System.Collections.Generic.List<Models.Parts.OrganizationSpecialityAccreditedDate>();
    }
}
