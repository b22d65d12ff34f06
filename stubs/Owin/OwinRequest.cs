// Stands in for Microsoft.Owin.IOwinRequest and IReadableStringCollection (Owin is not served):
// the part of the request the bearer provider reads (its query), taken from an HttpRequestMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Microsoft.Owin
{
    public interface IReadableStringCollection
    {
        /// <summary>
        /// The values of the key joined with commas, or null when the key is absent.
        /// </summary>
        string Get(string key);
    }

    public interface IOwinRequest
    {
        IReadableStringCollection Query { get; }
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        private readonly ILookup<string, string> values;

        public ReadableStringCollection(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            values = pairs.ToLookup(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        }

        public string Get(string key)
        {
            return values.Contains(key) ? string.Join(",", values[key]) : null;
        }
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(HttpRequestMessage request)
        {
            Query = new ReadableStringCollection(
                request.RequestUri == null
                    ? Enumerable.Empty<KeyValuePair<string, string>>()
                    : request.GetQueryNameValuePairs());
        }

        public IReadableStringCollection Query { get; private set; }
    }
}
