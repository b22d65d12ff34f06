/*
 * Carries one academic rank of a scientist: the rank itself, diploma number and date, country,
 * awarding organization and science specialty each with an Alt variant, an optional organization
 * lot id, and the institution's register type.
 */
using System;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class AcademicRankRndDto
    {
        public int? OrganizationLotId { get; set; }
        public AcademicRankDto AcademicRank { get; set; }
        public string DiplomaNum { get; set; }
        public DateTime? DiplomaDate { get; set; }
        public Country Country { get; set; }
        public string AcademicRankOrganization { get; set; }
        public string AcademicRankOrganizationAlt { get; set; }
        public string ScienceSpecialty { get; set; }
        public string ScienceSpecialtyAlt { get; set; }
        public InstitutionRegisterTypeEnum InstitutionRegisterType { get; set; }
    }
}
