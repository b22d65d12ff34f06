namespace LanriZa.RegisterDissertationsIntegrationModule.Models
{
    /// <summary>
    /// Kinds of honoris in the dissertations register that count as a scientific degree: one
    /// awarded here and one awarded abroad and recognised here. Zero means no kind is given.
    /// </summary>
    public enum HonorisTypeEnum
    {
        Degree = 1,
        ExternalDegree = 2
    }
}
