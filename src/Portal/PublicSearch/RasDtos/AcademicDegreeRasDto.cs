/*
 * Shapes an academic degree record: its id, optional institution and parent-institution ids, an
 * organization commit, and a degree type that extends Nomenclature with an alternate name and an
 * alias.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.OrganizationModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class AcademicDegreeRasDto
    {
        public int Id { get; set; }

        public int? InstitutionId { get; set; }
        public int? InstitutionByParentId { get; set; }

        public OrganizationCommit OrganizationCommit { get; set; }

        public AcademicDegreeType AcademicDegreeType { get; set; }
    }

    public class AcademicDegreeType : Nomenclature
    {
        public string NameAlt { get; set; }
        public string Alias { get; set; }
    }
}
