/*
 * Kinds of joined child records a modification can carry, numbered from 1.
 */
namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models
{
    public enum ChildModificationJoinType
    {
        CurrentAcademicRank = 1,
        PastAcademicRank,
        ScientificDegree
    }
}
