/*
 * Representative change states that start at 0, so the default value is Unchanged.
 */
namespace LanriZa.Ems.Enums
{
    public enum AuthorizedRepresentativeStateEnum
    {
        Unchanged,
        Added,
        Modified,
        Erased
    }
}
