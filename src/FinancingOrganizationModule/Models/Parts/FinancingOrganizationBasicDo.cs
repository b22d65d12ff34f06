namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    /// <summary>
    /// Holds the same fields as FinancingOrganizationBasic without the Entity base.
    /// </summary>
    public class FinancingOrganizationBasicDo
    {
        /// <summary>
        /// ЕИК
        /// </summary>
        public string Uic { get; set; }

        /// <summary>
        /// Име
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Име на езикът за кореспонденция
        /// </summary>
        public string NameAlt { get; set; }

        /// <summary>
        /// Съкратено име
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// Съкратено име на езикът за кореспонденция
        /// </summary>
        public string ShortNameAlt { get; set; }
    }
}
