/*
 * Carrier for an id-keyed nomenclature entry with Name and NameAlt.
 */
namespace LanriZa.Infrastructure.Dtos
{
    public class NomenclatureIdDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }
    }
}
