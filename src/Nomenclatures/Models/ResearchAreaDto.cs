namespace LanriZa.Nomenclatures.Models
{
    using Infrastructure.Dtos;

    /// <summary>
    /// The research area Dto.
    /// </summary>
    public class ResearchAreaDto : NomenclatureCodeDto
    {
    }
}
