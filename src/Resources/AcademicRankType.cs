namespace LanriZa.Resources
{
    /// <summary>
    /// Ids of the academic rank types (table academicranktype) of the dissertations register that
    /// the reports count. A "without rank" type is the position held without the title itself;
    /// members of faculties and institutes are staff on an employment contract.
    /// </summary>
    public enum AcademicRankType
    {
        Professor = 1,
        Docent = 2,
        SeniorAssistantProfessor = 3,
        AssistantProfessor = 4,
        ProfessorWithoutRank = 5,
        DocentWithoutRank = 6,
        SeniorAssistantProfessorWithoutRank = 7,
        AssistantProfessorWithoutRank = 8,
        MembersOfFacultiesAndInstitutes = 13
    }
}
