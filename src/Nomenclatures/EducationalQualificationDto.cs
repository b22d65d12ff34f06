namespace LanriZa.Nomenclatures
{
    using Infrastructure.Dtos;

    /// <summary>
    /// The educational qualification Dto.
    /// </summary>
    public class EducationalQualificationDto : NomenclatureIdDto
    {
    }
}
