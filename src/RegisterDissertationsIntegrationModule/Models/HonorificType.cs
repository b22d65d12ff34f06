namespace LanriZa.RegisterDissertationsIntegrationModule.Models
{
    /// <summary>
    /// Типове научни длъжности
    /// </summary>
    public enum HonorificType
    {
        /// <summary>
        /// научно звание
        /// </summary>
        ScientificTitle = 1,

        /// <summary>
        /// научна степен
        /// </summary>
        ScientificDegree = 2,

        /// <summary>
        /// Zero is the default, so an unset HonorificType reads as ScientificDegreeCandidate, not
        /// as an absent value.
        /// </summary>
        ScientificDegreeCandidate = 0,
    }
}
