/*
 * Carries one academic title of a scientist: the title, optional organization and faculty lot ids
 * with their commits, research area, contract date and number, contact details and additional
 * information. IsCurrent is a plain bool, so it is false unless set.
 */
using System;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Nomenclatures.Models;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class AcademicTitleRndDto
    {
        public int? OrganizationLotId { get; set; }
        public int? OrganizationFacultyLotId { get; set; }
        public AcademicTitleDto AcademicTitle { get; set; }
        public CommitDto OrganizationCommit { get; set; }
        public CommitDto OrganizationFacultyCommit { get; set; }
        public ResearchArea ResearchArea { get; set; }
        public DateTime? ContractDate { get; set; }
        public string ContractNum { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string AdditionalInformation { get; set; }
        public bool IsCurrent { get; set; }
    }
}
