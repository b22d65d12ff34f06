using LanriZa.Infrastructure.Dtos;

namespace LanriZa
{
    /// <summary>
    /// Модель для района.
    /// </summary>
    public class DistrictDto : NomenclatureCodeDto
    {
    }
}
