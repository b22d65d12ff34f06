/*
 * Representative states with explicit values: added (1) or erased (2).
 */
using LanriZa.Portal.Application.Enums;

namespace LanriZa.Portal.Application
{
    public enum AuthorizedRepresentativeState
    {
        Added = 1,
        Erased = 2
    }
}
