using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace LanriZa.Infrastructure.Hosting
{
    /// <summary>
    /// Gives each action an HttpContext over its request, as IIS does, for the code that reads
    /// HttpContext.Current (the action log's address, path and method). It is set on the thread
    /// that runs the action and taken away when the action returns, so no other work sees it.
    /// </summary>
    public class RequestHttpContextFilter : IActionFilter
    {
        static RequestHttpContextFilter()
        {
            // The application's virtual and physical root, as a web host gives them to System.Web:
            // with a context present, configuration is read through the web configuration system.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        }

        public bool AllowMultiple => false;

        public Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext,
            CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var previous = HttpContext.Current;
            HttpContext.Current = new HttpContext(new RequestWorker(actionContext.Request));
            try
            {
                return continuation();
            }
            finally
            {
                HttpContext.Current = previous;
            }
        }

        /// <summary>
        /// The request as System.Web reads it: verb, path, query, client address and headers.
        /// </summary>
        private class RequestWorker : HttpWorkerRequest
        {
            private readonly HttpRequestMessage request;

            public RequestWorker(HttpRequestMessage request)
            {
                this.request = request;
            }

            private string Header(string name) =>
                (request.Headers.TryGetValues(name, out var values) || (request.Content != null && request.Content.Headers.TryGetValues(name, out values)))
                    ? string.Join(", ", values) : null;

            public override string GetUriPath() => request.RequestUri.AbsolutePath;

            public override string GetFilePath() => GetUriPath();

            public override string MapPath(string virtualPath) =>
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('/'));

            public override string GetQueryString() => request.RequestUri.Query.TrimStart('?');

            public override string GetRawUrl() => request.RequestUri.PathAndQuery;

            public override string GetHttpVerbName() => request.Method.Method;

            public override string GetHttpVersion() => "HTTP/" + request.Version;

            public override string GetRemoteAddress() =>
                request.Properties.TryGetValue(HttpListenerHost.RemoteAddressKey, out var address) ? (string)address : null;

            public override int GetRemotePort() => 0;

            public override string GetLocalAddress() => request.RequestUri.Host;

            public override int GetLocalPort() => request.RequestUri.Port;

            public override string GetKnownRequestHeader(int index) => Header(GetKnownRequestHeaderName(index));

            public override string GetUnknownRequestHeader(string name) => Header(name);

            public override string[][] GetUnknownRequestHeaders() =>
                request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>())
                    .Where(h => GetKnownRequestHeaderIndex(h.Key) < 0)
                    .Select(h => new[] { h.Key, string.Join(", ", h.Value) }).ToArray();

            // The response goes out through Web API, not through this context.
            public override void SendStatus(int statusCode, string statusDescription)
            {
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
            }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
            }

            public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            {
            }

            public override void FlushResponse(bool finalFlush)
            {
            }

            public override void EndOfRequest()
            {
            }
        }
    }
}
