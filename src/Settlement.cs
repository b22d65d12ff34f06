namespace LanriZa
{
    using LanriZa.Infrastructure.NomenclatureCode;

    /// <summary>
    /// Населено място; lies in one municipality of one district.
    /// </summary>
    public class Settlement : NomenclatureCode
    {
        /// <summary>
        /// Название (англ.яз).
        /// </summary>
        public string NameAlt { get; set; }

        public int? DistrictId { get; set; }

        public int? MunicipalityId { get; set; }
    }
}
