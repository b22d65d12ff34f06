namespace LanriZa.Nomenclatures
{
    using AbInfrastructure.EntityData.Nomenclature;

    /// <summary>
    /// The commit modification reason.
    /// </summary>
    public class CommitModificationReason : Nomenclature
    {
        /// <summary>
        /// Alternate name; a plain string with no required value.
        /// </summary>
        public string NameAlt { get; set; }
    }
}
