using System.ComponentModel;

namespace LanriZa.Reports.Enums
{
    /// <summary>
    /// The area of higher education a professional direction belongs to: the first number of the
    /// direction's code (4.6 belongs to 4).
    /// </summary>
    public enum KwaGroupKey
    {
        [Description("1. Педагогически науки")]
        PedagogicalSciences = 1,

        [Description("2. Хуманитарни науки")]
        Humanities = 2,

        [Description("3. Социални, стопански и правни науки")]
        SocialEconomicAndLegalSciences = 3,

        [Description("4. Природни науки, математика и информатика")]
        NaturalSciencesMathematicsAndInformatics = 4,

        [Description("5. Технически науки")]
        TechnicalSciences = 5,

        [Description("6. Аграрни науки и ветеринарна медицина")]
        AgriculturalSciencesAndVeterinaryMedicine = 6,

        [Description("7. Здравеопазване и спорт")]
        HealthcareAndSports = 7,

        [Description("8. Изкуства")]
        Arts = 8,

        [Description("9. Сигурност и отбрана")]
        SecurityAndDefence = 9
    }
}
