namespace LanriZa.Register
{
    /// <summary>
    /// An academic rank row of the dissertations register (table academicrank): the organisation
    /// the rank is held at and, when it is held at a faculty, that faculty.
    /// </summary>
    public class AcademicRank
    {
        public int? InstitutionId { get; set; }

        public int? InstitutionByParentId { get; set; }
    }
}
