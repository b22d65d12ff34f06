/*
 * Holds paging, text and active-state criteria for nomenclature lists, defaulting to a limit of 10
 * and offset 0 when built without arguments.
 */
using System.Web;

namespace LanriZa.Nomenclatures.Dtos
{
    public class NomenclatureFilter : INomenclatureFilter
    {
        public int Limit { get; set; }
        public int Offset { get; set; }
        public string TextFilter { get; set; }
        public bool? IsActive { get; set; }

        public NomenclatureFilter()
        {
            this.Limit = 10;
            this.Offset = 0;
        }
    }
}
