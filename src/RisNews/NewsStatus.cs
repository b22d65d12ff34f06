namespace LanriZa.RisNews
{
    using System.ComponentModel;

    /// <summary>
    /// Values run 1 to 3 with no zero member. Descriptions are the display texts, so changing them
    /// changes what users see.
    /// </summary>
    public enum NewsStatus
    {
        /// <summary>
        /// Чернова.
        /// </summary>
        [Description("Чернова")]
        Draft = 1,

        /// <summary>
        /// Публикувана.
        /// </summary>
        [Description("Публикуванa")]
        Published = 2,

        /// <summary>
        /// Архивирана.
        /// </summary>
        [Description("Архивиранa")]
        Archived = 3,
    }
}
