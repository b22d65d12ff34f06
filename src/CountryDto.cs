namespace LanriZa
{
    using LanriZa.Infrastructure.Dtos;

    /// <summary>
    /// Модель для страны.
    /// </summary>
    public class CountryDto : NomenclatureCodeDto
    {
    }
}
