using LanriZa.Infrastructure.Dtos;

namespace LanriZa
{
    /// <summary>
    /// Модель для муниципалитета.
    /// </summary>
    public class MunicipalityDto : NomenclatureCodeDto
    {
    }
}
