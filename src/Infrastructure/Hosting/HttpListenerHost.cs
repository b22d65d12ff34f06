/*
 * Starts a background accept loop on an HttpListener and handles each incoming request on its own
 * task. ToRequestMessage turns the listener request into an HttpRequestMessage, the invoker passes
 * it through the Web API handler chain, and Process copies the result's status, headers and body
 * onto the listener response. Process closes that response in every case. The client address is
 * stored under RemoteAddressKey, where RequestHttpContextFilter reads it. Dispose closes the
 * listener, which ends the accept loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanriZa.Infrastructure.Hosting
{
    /// <summary>
    /// Serves a URL through System.Net.HttpListener and hands every request to a Web API message handler.
    /// </summary>
    public class HttpListenerHost : IDisposable
    {
        /// <summary>The request property that holds the client's address.</summary>
        public const string RemoteAddressKey = "LanriZa.RemoteAddress";

        private readonly HttpListener listener = new HttpListener();
        private readonly HttpMessageInvoker invoker;

        public HttpListenerHost(string url, HttpMessageHandler handler)
        {
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            // Passing false means disposing the invoker leaves the handler alone; the caller keeps
            // ownership of it.
            invoker = new HttpMessageInvoker(handler, false);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                // Close in Dispose makes GetContextAsync throw with IsListening false, and the
                // filter below turns only that case into a quiet exit.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    // The task is not awaited, so the loop goes back to accepting while this
                    // request is still being processed.
                    var _ = Task.Run(() => Process(context));
                }
            });
        }

        private async Task Process(HttpListenerContext context)
        {
            // A POST or PUT with neither Content-Length nor chunked transfer is answered 411 by the
            // listener itself, which still hands the request on; like IIS, the program never sees it.
            var source = context.Request;
            var method = source.HttpMethod.ToUpperInvariant();
            if ((method == "POST" || method == "PUT") && source.Headers["Content-Length"] == null
                && !string.Equals(source.Headers["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var response = context.Response;
            try
            {
                using (var request = ToRequestMessage(context.Request))
                using (var result = await invoker.SendAsync(request, CancellationToken.None))
                {
                    response.StatusCode = (int)result.StatusCode;
                    // A missing reason phrase falls back to the enum name, e.g. 404 gives
                    // "NotFound".
                    response.StatusDescription = result.ReasonPhrase ?? result.StatusCode.ToString();
                    // Transfer-Encoding is dropped because the listener frames the body itself
                    // from ContentLength64.
                    foreach (var header in result.Headers.Where(h => h.Key != "Transfer-Encoding"))
                        response.Headers.Add(header.Key, string.Join(", ", header.Value));
                    if (result.Content != null)
                    {
                        // The body is read in full so its exact length is known before any bytes
                        // are written.
                        var body = await result.Content.ReadAsByteArrayAsync();
                        // Content-Length is skipped because ContentLength64 below sets it;
                        // Content-Type must go through the ContentType property.
                        foreach (var header in result.Content.Headers.Where(h => h.Key != "Content-Length"))
                        {
                            if (header.Key == "Content-Type") response.ContentType = string.Join(", ", header.Value);
                            else response.Headers.Add(header.Key, string.Join(", ", header.Value));
                        }
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                // Any failure in conversion, handling or copying becomes a 500 status.
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                // Runs on success, on failure and on the early return above, so the client always
                // gets the end of a response.
                response.Close();
            }
        }

        private static HttpRequestMessage ToRequestMessage(HttpListenerRequest source)
        {
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);
            // A body is attached only when the listener reports one, so a GET has no content
            // object.
            if (source.HasEntityBody || source.ContentLength64 > 0)
                request.Content = new StreamContent(source.InputStream);
            foreach (var name in source.Headers.AllKeys)
            {
                var value = source.Headers[name];
                // Headers that request headers reject, such as Content-Type, go to the content
                // headers; without content they are dropped.
                if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
                    request.Content.Headers.TryAddWithoutValidation(name, value);
            }
            // The property Web API reads for IsLocal, wrapped in Lazy so it is evaluated only when
            // asked for.
            request.Properties["MS_IsLocal"] = new Lazy<bool>(() => source.IsLocal);
            request.Properties[RemoteAddressKey] = source.RemoteEndPoint?.Address.ToString();
            return request;
        }

        public void Dispose()
        {
            // Stopping the listener first ends the accept loop before the invoker goes away.
            listener.Close();
            invoker.Dispose();
        }
    }
}
