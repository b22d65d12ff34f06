namespace LanriZa
{
    using LanriZa.Infrastructure.NomenclatureCode;

    /// <summary>
    /// Язык.
    /// </summary>
    public class Language : NomenclatureCode
    {
        /// <summary>
        /// Название (англ.яз).
        /// </summary>
        public string NameAlt { get; set; }
    }
}
