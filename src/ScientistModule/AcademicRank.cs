/*
 * Defines the academic rank nomenclature entity, which adds an alternative name to the base
 * nomenclature, and an id-based DTO with no extra members.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure.NomenclatureCode;
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.ScientistModule
{
    public class AcademicRank : AbInfrastructure.EntityData.Nomenclature.Nomenclature
    {
        public string NameAlt { get; set; }
    }

    public class AcademicRankDto : NomenclatureIdDto
    {
    }
}
