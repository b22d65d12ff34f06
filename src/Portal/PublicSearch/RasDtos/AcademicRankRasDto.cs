/*
 * Shapes an academic rank record: optional institution and parent-institution ids alongside the
 * matching OrganizationBasic objects, plus the rank type and an organization commit.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.OrganizationModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class AcademicRankRasDto
    {
        public int? InstitutionId { get; set; }
        
        public int? InstitutionByParentId { get; set; }

        public AcademicRankType AcademicRankType { get; set; }

        public OrganizationCommit OrganizationCommit { get; set; }

        public OrganizationBasic Institution { get; set; }

        public OrganizationBasic InstitutionByParent { get; set; }
    }
}
