/*
 * Id-based nomenclature DTO for an honorable title, adding no members.
 */
namespace LanriZa.ScientistModule.Nomenclatures.Models
{
    using Infrastructure.Dtos;

    public class HonorableTitleDto : NomenclatureIdDto
    {
    }
}
