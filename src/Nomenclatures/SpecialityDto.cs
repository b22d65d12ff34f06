namespace LanriZa.Nomenclatures
{
    using Infrastructure.Dtos;

    /// <summary>
    /// The speciality Dto.
    /// </summary>
    public class SpecialityDto : NomenclatureCodeDto
    {
    }
}
