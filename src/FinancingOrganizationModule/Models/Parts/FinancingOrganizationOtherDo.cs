namespace LanriZa.FinancingOrganizationModule.Models.Parts
{
    /// <summary>
    /// Holds the same fields as FinancingOrganizationOther without the Entity base.
    /// </summary>
    public class FinancingOrganizationOtherDo
    {
        /// <summary>
        /// Акт за създаване
        /// </summary>
        public string CreationAct { get; set; }

        /// <summary>
        /// Акт за създаване на езикът за кореспонденция
        /// </summary>
        public string CreationActAlt { get; set; }

        /// <summary>
        /// Акт за промяна
        /// </summary>
        public string ChangeAct { get; set; }

        /// <summary>
        /// Акт за промяна на езикът за кореспонденция
        /// </summary>
        public string ChangeActAlt { get; set; }

        /// <summary>
        /// Акт за прекратяване
        /// </summary>
        public string TerminateAct { get; set; }

        /// <summary>
        /// Акт за прекратяване на езикът за кореспонденция
        /// </summary>
        public string TerminateActAlt { get; set; }
    }
}
