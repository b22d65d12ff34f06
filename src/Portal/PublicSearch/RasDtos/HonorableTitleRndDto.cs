/*
 * Carries one honorable title with the granting organization's name and an optional contract date.
 */
using System;
using LanriZa.ScientistModule.Nomenclatures.Models;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class HonorableTitleRndDto
    {
        public string OrganizationName { get; set; }
        public DateTime? ContractDate { get; set; }
        public HonorableTitle Title { get; set; }
    }
}
