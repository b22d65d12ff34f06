// Stands in for the GetOwinEnvironment extension of Microsoft.Owin's Web API host (Owin is not
// served): the per-request environment dictionary, kept in the request's Properties.
using System.Collections.Generic;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinEnvironmentKey = "MS_OwinEnvironment";

        /// <summary>
        /// The request's environment; created empty on first use, so a request that no sign-in
        /// went through has one without "oauth.Properties".
        /// </summary>
        public static IDictionary<string, object> GetOwinEnvironment(this HttpRequestMessage request)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            object value;
            if (request.Properties.TryGetValue(OwinEnvironmentKey, out value))
            {
                var existing = value as IDictionary<string, object>;
                if (existing != null) return existing;
            }
            var environment = new Dictionary<string, object>(StringComparer.Ordinal);
            request.Properties[OwinEnvironmentKey] = environment;
            return environment;
        }
    }
}
