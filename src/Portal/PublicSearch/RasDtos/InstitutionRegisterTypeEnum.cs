namespace LanriZa.Portal.PublicSearch.RasDtos
{
    /// <summary>
    /// Тип регистър, в който се намира организацията
    /// </summary>
    public enum InstitutionRegisterTypeEnum
    {
        /// <summary>
        /// Регистрирана съгласно чл. 69
        /// </summary>
        Register = 1,

        /// <summary>
        /// В ДВУ
        /// </summary>
        VAC = 2,

        /// <summary>
        /// Извън регистър
        /// </summary>
        OutRegister = 3,
    }
}
