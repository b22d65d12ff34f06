/*
 * Application state that also carries the optional id of its initial part.
 */
using AbInfrastructure.Register;

namespace LanriZa.Application.Interfaces
{
    public interface IApplicationInitialPartId : IApplicationState
    {
        int? InitialPartId { get; set; }
    }
}
