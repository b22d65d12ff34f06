/*
 * Paging and filtering contract: a limit, an offset, a text filter and an optional active flag.
 */
namespace LanriZa.Nomenclatures.Dtos
{
    public interface INomenclatureFilter
    {
        int Limit { get; set; }
        int Offset { get; set; }
        string TextFilter { get; set; }
        bool? IsActive { get; set; }
    }
}
