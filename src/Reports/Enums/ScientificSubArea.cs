using System.ComponentModel;

namespace LanriZa.Reports.Enums
{
    /// <summary>
    /// The field of science of a professional direction in the classification of 2011 that WoS and
    /// Scopus use (researcharea.scientificsubarea in the RAS register).
    /// </summary>
    public enum ScientificSubArea
    {
        [Description("1. Естествени науки")]
        NaturalSciences = 1,

        [Description("2. Техника и технологии")]
        EngineeringAndTechnology = 2,

        [Description("3. Медицина и здравни науки")]
        MedicalAndHealthSciences = 3,

        [Description("4. Селскостопански науки")]
        AgriculturalSciences = 4,

        [Description("5. Социални науки")]
        SocialSciences = 5,

        [Description("6. Хуманитарни науки")]
        Humanities = 6
    }
}
