namespace LanriZa.Nomenclatures
{
    using Infrastructure.Dtos;

    /// <summary>
    /// The educational form Dto.
    /// </summary>
    public class EducationalFormDto : NomenclatureIdDto
    {
    }
}
