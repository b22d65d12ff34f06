namespace LanriZa
{
    using LanriZa.Infrastructure.Dtos;
 
    /// <summary>
    /// Модель для языка.
    /// </summary>
    public class LanguageDto : NomenclatureCodeDto
    {
    }
}
