/*
 * Loads configuration.json from the application base folder once, in the static constructor, and
 * hands the same deserialized object to every caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace LanriZa.Infrastructure.Configuration
{
    public static class ConfigurationProvider
    {
        private static readonly SystemConfiguration configuration;

        static ConfigurationProvider()
        {
            // If the file is missing or unreadable, the type initializer fails and every later
            // access throws.
            var jsonConfig = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\configuration.json");
            configuration = JsonConvert.DeserializeObject<SystemConfiguration>(jsonConfig);
        }

        public static SystemConfiguration Configuration => configuration;
    }
}
