/*
 * Correspondent kinds with explicit values 1 to 4, each with a Description attribute holding
 * display text.
 */
using System.ComponentModel;

namespace LanriZa.Ems.Models
{
    public enum CorrespondentType
    {
        [Description("Български гражданин")]
        BulgarianCitizen = 1,
        [Description("Чужденец")]
        Foreigner = 2,
        [Description("Юридическо лице")]
        LegalEntity = 3,
        [Description("Чуждестранно юридическо лице")]
        ForeignLegalEntity = 4
    }
}
