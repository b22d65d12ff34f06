/*
 * Stages of a group modification, numbered from 1 in declaration order.
 */
namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models
{
    public enum GroupModificationState
    {
        Draft = 1,
        Declared,
        Reviewing,
        Declined,
        Finished
    }
}
