namespace LanriZa
{
    using LanriZa.Infrastructure.NomenclatureCode;

    /// <summary>
    /// Община; belongs to one district.
    /// </summary>
    public class Municipality : NomenclatureCode
    {
        /// <summary>
        /// Название (англ.яз).
        /// </summary>
        public string NameAlt { get; set; }

        public int? DistrictId { get; set; }
    }
}
