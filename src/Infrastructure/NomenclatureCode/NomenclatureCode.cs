/*
 * Extends the base nomenclature with a Code string, and the derived type adds an optional
 * ForDoctors flag.
 */
using AbInfrastructure.EntityData.Nomenclature;

namespace LanriZa.Infrastructure.NomenclatureCode
{
    public class NomenclatureCode : Nomenclature
    {
        public string Code { get; set; }
    }
    public class NomenclatureNsiCode : NomenclatureCode
    {
        public bool? ForDoctors { get; set; }
    }
}
