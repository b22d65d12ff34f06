/*
 * Nomenclature entry for academic rank types that adds an alternate name and an alias to the base
 * fields.
 */
using System.ComponentModel.DataAnnotations.Schema;
using AbInfrastructure.EntityData.Nomenclature;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class AcademicRankType : Nomenclature
    {
        public string NameAlt { get; set; }

        public string Alias { get; set; }

    }
}
