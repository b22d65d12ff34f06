namespace LanriZa.ProgramModule.Enums
{
    using System.ComponentModel;

    /// <summary>
    /// Values start at 1, so zero is not a valid contestant type. The Description texts are the
    /// Bulgarian labels for display.
    /// </summary>
    public enum ContestantType
    {
        /// <summary>
        /// Финансираща организация
        /// </summary>
        [Description("Финансираща организация")]
        Financing = 1,

        /// <summary>
        /// Научна организация
        /// </summary>
        [Description("Научна организация")]
        Scientific = 2,

        /// <summary>
        /// Извън РНД
        /// </summary>
        [Description("Извън РНД")]
        OutOfRND = 3
    }
}
