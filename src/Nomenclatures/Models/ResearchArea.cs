/*
 * Code-based nomenclature entry for a research area, adding an alternate name, an optional parent
 * id and a separate code number.
 */
namespace LanriZa.Nomenclatures.Models
{
    using Infrastructure.NomenclatureCode;

    /// <summary>
    /// The research area.
    /// </summary>
    public class ResearchArea : NomenclatureCode
    {
        public string NameAlt { get; set; }

        public int? ParentId { get; set; }

        public string CodeNumber { get; set; }
    }
}
