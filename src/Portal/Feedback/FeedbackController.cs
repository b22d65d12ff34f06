/*
 * Accepts a feedback form that must pass captcha validation and forwards it to a helpdesk service
 * as a new unit. When feedback is disabled in configuration, it returns 200 without sending
 * anything. Otherwise it first gets a bearer token from the helpdesk's /api/token, using a
 * password grant built from configured credentials. It then posts the feedback as JSON to
 * /api/units/createSimple with that token. It throws HttpException if either step reports failure.
 */
using LanriZa.Infrastructure.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace LanriZa.Portal.Feedback
{
    [RoutePrefix("api/Public/Feedback")]
    public class FeedbackController : ApiController
    {
        [HttpPost]
        [Route("")]
        [Captcha.CaptchaValidation]
        public async Task<IHttpActionResult> Post([FromBody]FeedbackModel feedback, [FromUri]Captcha.CaptchaModel captcha)
        {
            // Disabled feedback still returns Ok, so callers see the same result as a successful
            // send.
            if (ConfigurationProvider.Configuration.EnableFeedback == false)
            {
                return Ok();
            }

            using (var httpClient = new HttpClient())
            {
                // The helpdesk base URL comes from the configured Urls map under the key helpdesk,
                // and both relative paths below resolve against it.
                httpClient.BaseAddress = new Uri(ConfigurationProvider.Configuration.Urls["helpdesk"]);

                var postContent = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("username", ConfigurationProvider.Configuration.FeedbackConfiguration.Username),
                        new KeyValuePair<string, string>("password", ConfigurationProvider.Configuration.FeedbackConfiguration.Password),
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_id", "internal"),
                        new KeyValuePair<string, string>("client_secret", "<CLIENT_SECRET>")
                    });

                var response = await httpClient.PostAsync("/api/token", postContent);
                var responseContent = await response.Content.ReadAsStringAsync();
                var token = JsonConvert.DeserializeObject<TokenResponse>(responseContent);

                // A token response that has an error field, or any token type other than Bearer,
                // stops the request before the unit is created.
                if (!string.IsNullOrEmpty(token.error) || token.token_type != "Bearer")
                {
                    throw new HttpException("HelpDesk authentication error");
                }

                var requestContent = new StringContent(JsonConvert.SerializeObject(new HDUnitModel
                {
                    Name = $"Съобщение за: '{FeedbackModel.GetSubjectName(feedback.Subject)}' от {feedback.Name}",
                    Description = feedback.Description,
                    IssuerEmail = feedback.Email
                }), Encoding.UTF8, "application/json");

                // The Authorization header is set only after the token call, so the token request
                // itself is sent without it.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);

                var response2 = await httpClient.PostAsync("/api/units/createSimple", requestContent);
                var responseContent2 = await response2.Content.ReadAsStringAsync();
                var hdResult = JsonConvert.DeserializeObject<HDActionResult<HDUnitModel>>(responseContent2);

                // Only the Error result code is treated as failure; any other code falls through
                // to Ok.
                if (hdResult.ResultCode == HDActionResultCode.Error)
                {
                    throw new HttpException("HelpDesk unit error");
                }
            }

            return Ok();
        }
    }
}
