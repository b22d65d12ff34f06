/*
 * Contract for objects exposing a nullable part state that may be unset.
 */
using AbInfrastructure.Register;

namespace LanriZa.Application.Interfaces
{
    public interface IApplicationState
    {
        PartState? State { get; set; }
    }
}
