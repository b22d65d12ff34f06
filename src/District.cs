namespace LanriZa
{
    using LanriZa.Infrastructure.NomenclatureCode;

    /// <summary>
    /// Област.
    /// </summary>
    public class District : NomenclatureCode
    {
        /// <summary>
        /// Название (англ.яз).
        /// </summary>
        public string NameAlt { get; set; }
    }
}
