/*
 * Plain holder for the feedback username and password read from configuration.
 */
namespace LanriZa.Infrastructure.Configuration
{
    public class FeedbackConfiguration
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
