using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace LanriZa.Portal.Captcha
{
    /// <summary>
    /// Lets the action run only when its CaptchaModel argument answers a captcha that is still
    /// cached; otherwise the request ends with 400 Bad Request. A captcha is checked once.
    /// </summary>
    public class CaptchaValidationAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var model = actionContext.ActionArguments.Values.OfType<CaptchaModel>().FirstOrDefault();

            if (model == null || string.IsNullOrEmpty(model.Guid) || !CaptchaHandler.ValidateCaptcha(model))
            {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Invalid captcha");
            }
        }
    }
}
