using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Owin.Security.OAuth;

namespace LanriZa.Infrastructure.OAuth
{
    public class OAuthBearerProvider : OAuthBearerAuthenticationProvider
    {
        const string AccessToken = "access_token";

        /// <summary>
        /// Overrides the default bearer token authentication to verify that the incoming
        /// credentials were issued by the local server (as oppossed to being signed by
        /// any portal that we trust).
        /// </summary>
        public override Task ValidateIdentity(OAuthValidateIdentityContext context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            // Rejected if any claim has another issuer, so one foreign claim refuses the whole
            // token.
            if (context.Ticket.Identity.Claims.Any(c => c.Issuer != "LOCAL AUTHORITY"))
            {
                context.Rejected();
            }

            // No async work, so the task is already complete.
            return Task.FromResult<object>(null);
        }

        // Accessing access tokens via URI query string.
        public override Task RequestToken(OAuthRequestTokenContext context)
        {
            // A query-string token replaces the header token only when it is non-empty; otherwise
            // the header value stays.
            string token = context.Request.Query.Get(AccessToken);
            if (!string.IsNullOrEmpty(token))
            {
                context.Token = token;
            }
            return Task.FromResult<object>(null);
        }
    }
}
