using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanriZa.Reports.Helpers
{
    /// <summary>
    /// Content written by a callback while the response is sent; the callback ends it by closing the
    /// stream.
    /// </summary>
    public class PushContent : PushStreamContent
    {
        public PushContent(Func<Stream, HttpContent, TransportContext, Task> onStreamAvailable)
            : base(onStreamAvailable)
        {
        }
    }
}
