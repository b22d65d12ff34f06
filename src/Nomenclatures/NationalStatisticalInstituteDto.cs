namespace LanriZa.Nomenclatures
{
    using Infrastructure.Dtos;

    /// <summary>
    /// The national statistical institute Dto.
    /// </summary>
    public class NationalStatisticalInstituteDto : NomenclatureCodeDto
    {
        /// <summary>
        /// Nullable, so null means the flag was not given, distinct from false.
        /// </summary>
        public bool? ForDoctors { get; set; }
    }
}
