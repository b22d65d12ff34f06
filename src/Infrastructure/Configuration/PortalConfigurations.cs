/*
 * Plain holder for the portal base URL read from configuration.
 */
namespace LanriZa.Infrastructure.Configuration
{
    public class PortalConfigurations
    {
        public string BaseUrl { get; set; }
    }
}
