/*
 * Models a scientist's academic rank record: the diploma, the awarding country and organization,
 * the specialty, the registration number and the research area. It also defines the DTO used to
 * exchange that record. The entity stores references as ids, each paired with a navigation
 * property marked SkipUpdate, while the DTO carries nomenclature objects and an organization
 * commit instead.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Lots.OrganizationModule.Enums;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.Infrastructure;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Portal.PublicSearch.RasDtos;
using LanriZa.ScientistModule.Nomenclatures.Models;

namespace LanriZa.ScientistModule
{
    public class ScientistAcademicRank : Entity
    {
        public int? AcademicRankId { get; set; }

        [SkipUpdate]
        public AcademicRank AcademicRank { get; set; }

        public string DiplomaNum { get; set; }
        public DateTime? DiplomaDate { get; set; }

        public int? CountryId { get; set; }

        [SkipUpdate]
        public Country Country { get; set; }

        public string AcademicRankOrganization { get; set; }
        public string AcademicRankOrganizationAlt { get; set; }
        public string ScienceSpecialty { get; set; }
        public string ScienceSpecialtyAlt { get; set; }
        public string RegNumber { get; set; }

        /// <summary>
        /// The OrganizationRndType enum is stored on the entity and copied one to one in the DTO.
        /// </summary>
        public OrganizationRndType OrganizationRndType { get; set; }

        /// <summary>
        /// OrganizationLotId is the stored link to the organization. The commit below is marked
        /// NotMapped, so it is never persisted and must be filled from this id after loading.
        /// </summary>
        public int? OrganizationLotId { get; set; }

        [NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }

        public int? ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }

        /// <summary>
        /// InstitutionRegisterType is marked NotMapped, so it is not persisted and has no
        /// counterpart in the DTO.
        /// </summary>
        [NotMapped]
        public InstitutionRegisterTypeEnum? InstitutionRegisterType { get; set; }
    }

    public class ScientistAcademicRankDto : IApplicationInitialPartId, IApplicationState
    {
        /// <summary>
        /// The rank uses NomenclatureId, which matches AcademicRankDto deriving from
        /// NomenclatureIdDto. Country and research area use NomenclatureCode.
        /// </summary>
        [NomenclatureId]
        public AcademicRankDto AcademicRank { get; set; }

        public string DiplomaNum { get; set; }
        public DateTime? DiplomaDate { get; set; }

        [NomenclatureCode]
        public CountryDto Country { get; set; }

        public string AcademicRankOrganization { get; set; }
        public string AcademicRankOrganizationAlt { get; set; }
        public string ScienceSpecialty { get; set; }
        public string ScienceSpecialtyAlt { get; set; }
        public string RegNumber { get; set; }

        public OrganizationRndType OrganizationRndType { get; set; }

        [NomenclatureCode]
        public ResearchAreaDto ResearchArea { get; set; }

        /// <summary>
        /// The DTO has no OrganizationLotId. The organization travels as a commit marked IsCommit.
        /// </summary>
        [IsCommit]
        public CommitDto OrganizationCommit { get; set; }

        [SkipUpdate]
        public AbInfrastructure.Register.PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
