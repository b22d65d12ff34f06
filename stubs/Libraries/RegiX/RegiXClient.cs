// Stands in for RegiX.Client, the client of the RegiX register exchange (not served): each
// operation is answered from the client's own store of register records, matched on the request's
// arguments.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RegiX.Client
{
    public class RegiXRequest
    {
        /// <summary>
        /// The register operation, e.g. a person or company search.
        /// </summary>
        public string Operation { get; set; }

        /// <summary>
        /// Field values a record must hold to be returned, e.g. { "Uic": "121212121" }.
        /// </summary>
        public IDictionary<string, string> Arguments { get; set; }
    }

    public class RegiXResponse
    {
        public bool HasData { get { return Records.Count > 0; } }

        public IList<IDictionary<string, string>> Records { get; set; }
    }

    /// <summary>
    /// The records the stand-in registers hold, by operation.
    /// </summary>
    public class RegiXStore
    {
        private readonly ConcurrentDictionary<string, ConcurrentQueue<IDictionary<string, string>>> records =
            new ConcurrentDictionary<string, ConcurrentQueue<IDictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        public void Add(string operation, IDictionary<string, string> record)
        {
            records.GetOrAdd(operation, o => new ConcurrentQueue<IDictionary<string, string>>())
                .Enqueue(new Dictionary<string, string>(record, StringComparer.OrdinalIgnoreCase));
        }

        public IEnumerable<IDictionary<string, string>> Get(string operation)
        {
            ConcurrentQueue<IDictionary<string, string>> list;
            return records.TryGetValue(operation, out list) ? list : Enumerable.Empty<IDictionary<string, string>>();
        }
    }

    public class RegiXClient
    {
        private readonly RegiXStore store;

        public RegiXClient(RegiXStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Returns copies of the operation's records whose fields equal every argument (trimmed,
        /// case-insensitive).
        /// </summary>
        public RegiXResponse Call(RegiXRequest request)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            var arguments = request.Arguments ?? new Dictionary<string, string>();
            var matches = store.Get(request.Operation)
                .Where(record => arguments.All(a =>
                {
                    string value;
                    return record.TryGetValue(a.Key, out value)
                        && string.Equals((value ?? string.Empty).Trim(), (a.Value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                }))
                .Select(record => (IDictionary<string, string>)new Dictionary<string, string>(record, StringComparer.OrdinalIgnoreCase))
                .ToList();
            return new RegiXResponse { Records = matches };
        }
    }
}
