/*
 * Carrier for a code-keyed nomenclature entry with Name and NameAlt.
 */
namespace LanriZa.Infrastructure.Dtos
{
    public class NomenclatureCodeDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }
    }
}
