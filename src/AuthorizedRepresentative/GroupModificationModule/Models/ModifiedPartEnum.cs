/*
 * Parts of a record that a group modification can change, numbered from 1.
 */
namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models
{
    public enum ModifiedPartEnum
    {
        Basic = 1,
        AcreditedResearchArea,
        Speciality,
        DocPrograms,
    }
}
