using LanriZa.Infrastructure.Dtos;

namespace LanriZa
{
    /// <summary>
    /// Модель для населенна пункта.
    /// </summary>
    public class SettlementDto : NomenclatureCodeDto
    {}
}
