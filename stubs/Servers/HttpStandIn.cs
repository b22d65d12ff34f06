// Shared plumbing of the HTTP stand-ins for the outside servers (no outside product): an
// HttpListener on one base URL that hands each request to the first route whose method and path
// template match, and writes the handler's reply back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Servers
{
    internal delegate Reply Handler(Call call);

    /// <summary>
    /// One request as a handler sees it: route values, query, body and bearer token.
    /// </summary>
    internal sealed class Call
    {
        private string body;

        public Call(HttpListenerRequest request, IDictionary<string, string> values, NameValueCollection query)
        {
            Request = request;
            Values = values;
            Query = query;
        }

        public HttpListenerRequest Request { get; private set; }

        public IDictionary<string, string> Values { get; private set; }

        public NameValueCollection Query { get; private set; }

        public string Body
        {
            get
            {
                if (body == null)
                {
                    using (var reader = new StreamReader(Request.InputStream, Request.ContentEncoding ?? Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                return body;
            }
        }

        /// <summary>
        /// The token of an "Authorization: Bearer ..." header, or null.
        /// </summary>
        public string Bearer
        {
            get
            {
                var header = Request.Headers["Authorization"];
                if (string.IsNullOrWhiteSpace(header)) return null;
                var parts = header.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length == 2 && parts[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase) ? parts[1].Trim() : null;
            }
        }

        public bool IsForm
        {
            get { return (Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase); }
        }

        public NameValueCollection Form()
        {
            return HttpUtility.ParseQueryString(Body, Encoding.UTF8);
        }

        public T Json<T>()
        {
            return JsonConvert.DeserializeObject<T>(Body);
        }

        public int? Int(string name)
        {
            string text;
            if (!Values.TryGetValue(name, out text)) text = Query[name];
            int value;
            return int.TryParse(text, out value) ? value : (int?)null;
        }

        public bool? Bool(string name)
        {
            bool value;
            return bool.TryParse(Query[name], out value) ? value : (bool?)null;
        }
    }

    internal sealed class Reply
    {
        public int Status { get; set; }

        public string ContentType { get; set; }

        public string Text { get; set; }

        public static Reply Json(object value, int status = 200)
        {
            return new Reply { Status = status, ContentType = "application/json; charset=utf-8", Text = JsonConvert.SerializeObject(value) };
        }

        public static Reply Plain(string text, int status = 200)
        {
            return new Reply { Status = status, ContentType = "text/plain; charset=utf-8", Text = text };
        }

        public static Reply Error(int status, string message)
        {
            return Json(new { Message = message }, status);
        }

        public static Reply NotFound()
        {
            return Error(404, "Not found.");
        }

        public static Reply Unauthorized()
        {
            return Error(401, "Authorization has been denied for this request.");
        }
    }

    /// <summary>
    /// A route template such as "api/RndCommitNomenclature/{id:int}": literal segments match
    /// case-insensitively, "{name}" takes any one segment and "{name:int}" only an integer.
    /// </summary>
    internal sealed class Route
    {
        private readonly string[] segments;

        public Route(string method, string template, Handler handler)
        {
            Method = method;
            segments = template.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Handler = handler;
        }

        public string Method { get; private set; }

        public Handler Handler { get; private set; }

        public IDictionary<string, string> Match(string[] path)
        {
            if (path.Length != segments.Length) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < path.Length; i++)
            {
                var segment = segments[i];
                if (segment.StartsWith("{") && segment.EndsWith("}"))
                {
                    var parts = segment.Substring(1, segment.Length - 2).Split(':');
                    int number;
                    if (parts.Length > 1 && parts[1] == "int" && !int.TryParse(path[i], out number)) return null;
                    values[parts[0]] = path[i];
                }
                else if (!segment.Equals(path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return values;
        }
    }

    internal abstract class HttpStandIn : IDisposable
    {
        private readonly List<Route> routes = new List<Route>();
        private HttpListener listener;

        protected abstract string Name { get; }

        protected void Map(string method, string template, Handler handler)
        {
            routes.Add(new Route(method, template, handler));
        }

        public void Start(string url)
        {
            var prefix = url.EndsWith("/") ? url : url + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // The listener matches the Host header too: answer this machine under either name.
            var uri = new Uri(prefix);
            if (uri.Host == "127.0.0.1") listener.Prefixes.Add(prefix.Replace("//127.0.0.1", "//localhost"));
            listener.Start();
            Task.Run(() => Listen());
        }

        private async Task Listen()
        {
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                reply = Dispatch(context.Request);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1} {2}: {3}", Name, context.Request.HttpMethod, context.Request.RawUrl, e);
                reply = Reply.Error(500, e.Message);
            }

            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                var bytes = Encoding.UTF8.GetBytes(reply.Text ?? "");
                if (reply.ContentType != null) response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: cannot answer {1}: {2}", Name, context.Request.RawUrl, e.Message);
            }
        }

        private Reply Dispatch(HttpListenerRequest request)
        {
            var raw = request.RawUrl ?? "/";
            var question = raw.IndexOf('?');
            var pathText = question < 0 ? raw : raw.Substring(0, question);
            var query = HttpUtility.ParseQueryString(question < 0 ? "" : raw.Substring(question + 1), Encoding.UTF8);
            var path = pathText.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();

            var pathMatched = false;
            foreach (var route in routes)
            {
                var values = route.Match(path);
                if (values == null) continue;
                pathMatched = true;
                if (!route.Method.Equals(request.HttpMethod, StringComparison.OrdinalIgnoreCase)) continue;
                return route.Handler(new Call(request, values, query));
            }
            return pathMatched ? Reply.Error(405, "The requested resource does not support this method.") : Reply.NotFound();
        }

        public void Dispose()
        {
            var current = listener;
            listener = null;
            if (current != null)
            {
                try
                {
                    current.Stop();
                    current.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
