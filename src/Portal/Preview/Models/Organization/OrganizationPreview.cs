/*
 * Gathers what the portal shows for one organization: its basic preview; its correspondence,
 * other, additional and financing sections; its managers and equipment; and lists of linked
 * program interests, scientists, projects, purposes and child organizations. Complexes are split
 * into four lists by the organization's role in them. Accredited research areas and higher and
 * doctoral specialities are carried as raw parts.
 */
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Lots.ScientistModule;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationPreview
    {
        public OrganizationBasicPreview OrganizationBasicPreview { get; set; }
        public OrganizationCorrespondence OrganizationCorrespondence { get; set; }
        public OrganizationOther OrganizationOther { get; set; }
        public OrganizationAdditional OrganizationAdditional { get; set; }
        public OrganizationFinancingInformation OrganizationFinancingInformation { get; set; }
        public IEnumerable<OrganizationManager> OrganizationManagers { get; set; }
        public IEnumerable<Equipment> Equipment { get; set; }
        public IEnumerable<OrganizationProgramInterestPreview> OrganizationProgramInterestPreviews { get; set; }
        /// <summary>
        /// Despite the property name, scientists are carried as RndScientistCommitNomenclatureDto
        /// from the Lots scientist module, not as OrganizationScientistPreview.
        /// </summary>
        public IEnumerable<RndScientistCommitNomenclatureDto> OrganizationScientistPreviews { get; set; }
        public IEnumerable<OrganizationProjectPreview> OrganizationProjectPreviews { get; set; }
        /// <summary>
        /// Partner projects use the same preview shape as OrganizationProjectPreviews but are kept
        /// in a separate list.
        /// </summary>
        public IEnumerable<OrganizationProjectPreview> OrganizationProjectPartnerPreviews { get; set; }
        public IEnumerable<OrganizationPurposePreview> OrganizationPurposePreviews { get; set; }
        public IEnumerable<OrganizationChildOrganizationsPreview> OrganizationChildOrganizationsPreviews { get; set; }
        #region Complex comitments for ConsortiumMember
        public IEnumerable<OrganizationComplexPreview> ConsortiumMemberComplexes { get; set; }
        #endregion
        #region Complex comitments for scientific Coordinator
        public IEnumerable<OrganizationComplexPreview> ScientificCoordinatorComplexes { get; set; }
        #endregion
        #region Complex comitments for financial Coordinator
        public IEnumerable<OrganizationComplexPreview> FinancialCoordinatorComplexes { get; set; }
        #endregion
        #region Complex comitments for Coordinator
        public IEnumerable<OrganizationComplexPreview> CoordinatorComplexes { get; set; }
        #endregion
        #region Accredited research areas
        public IEnumerable<OrganizationAccreditedResearchAreaPart> AccreditedResearchAreaParts { get; set; }
        #endregion
        #region Specialities for Higher
        /// <summary>
        /// Higher and doctoral specialities share the OrganizationSpecialityPart type and differ
        /// only in which list holds them.
        /// </summary>
        public IEnumerable<OrganizationSpecialityPart> SpecialityHigherParts { get; set; }
        #endregion
        #region Specialities for Doctor
        public IEnumerable<OrganizationSpecialityPart> SpecialityDoctorParts { get; set; }
        #endregion
    }
}
