/*
 * Serves a two-step captcha over HTTP. GET Guid creates a captcha of the given width and height
 * and returns its key. GET Image renders the captcha stored under that key as a GIF. Both steps go
 * through CaptchaHandler, so a key from Guid is needed before Image can return anything.
 */
using System.IO;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace LanriZa.Portal.Captcha
{
    [RoutePrefix("api/Public/Captcha")]
    public class CaptchaController : ApiController
    {
        [HttpGet]
        [Route("Guid")]
        public IHttpActionResult GetGuid([FromUri]int width, [FromUri]int height)
        {
            var guid = CaptchaHandler.CreateCaptcha(width, height);

            return Ok(guid);
        }

        [HttpGet]
        [Route("Image")]
        public HttpResponseMessage GetImage(string guid)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                var img = CaptchaHandler.GetCaptcha(guid);

                if (img == null)
                {
                    // GetCaptcha returns null when no cached captcha is found for the key, and
                    // this branch turns that into a 404 with no body.
                    return Request.CreateResponse(HttpStatusCode.NotFound);
                }

                img.Save(ms, ImageFormat.Gif);

                var response = Request.CreateResponse(HttpStatusCode.OK);
                response.Content = new ByteArrayContent(ms.ToArray());
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/gif");

                return response;
            }
        }
    }
}
