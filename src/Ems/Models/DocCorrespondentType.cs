/*
 * Roles a correspondent takes on a document, valued 1 to 3, each with display descriptions.
 */
using System.ComponentModel;

namespace LanriZa.Ems.Models
{
    public enum DocCorrespondentType
    {
        [Description("Кореспондент")]
        Correspondent = 1,
        [Description("Заявител")]
        Applicant = 2,
        [Description("Представител")]
        Representative = 3
    }
}
