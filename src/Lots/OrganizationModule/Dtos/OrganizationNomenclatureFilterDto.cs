/*
 * Holds the filter and paging values for an organization nomenclature lookup;
 * IsGetAllOrganizations starts as true, and every other member starts as null or false.
 */
namespace LanriZa.Lots.OrganizationModule.Dtos
{
    public class OrganizationNomenclatureFilterDto
    {
        public int? ParentLotId { get; set; }

        public bool IsGetAllOrganizations { get; set; } = true;

        public string TextFilter { get; set; }

        public int? Limit { get; set; }

        public int? Offset { get; set; }

        public bool GetAllData { get; set; }
    }
}
