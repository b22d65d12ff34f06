namespace LanriZa
{
    using LanriZa.Infrastructure.NomenclatureCode;

    /// <summary>
    /// Страна.
    /// </summary>
    public class Country : NomenclatureCode
    {
        /// <summary>
        /// Название (англ.яз).
        /// </summary>
        public string NameAlt { get; set; }
    }
}
