/*
 * Marks entities that can belong to a group modification; both of its members are nullable.
 */
namespace LanriZa.Infrastructure.Commits
{
    public interface IGroupModifiable
    {
        int? GroupModificationId { get; set; }

        bool? GroupModificationNotForCommit { get; set; }
    }
}
