// Stands in for the OWIN bearer authentication middleware (Microsoft.Owin.Security.OAuth, not
// served): a message handler in front of Web API that signs the request in from a bearer ticket.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// Reads the token from "Authorization: Bearer ..." (the provider's RequestToken may set or
    /// replace it), unprotects the ticket, lets the provider validate the identity and then sets
    /// the request principal and the OWIN environment's "oauth.Properties". A missing, bad,
    /// expired or refused token leaves the request unauthenticated.
    /// </summary>
    public class BearerAuthenticationHandler : DelegatingHandler
    {
        public const string PropertiesKey = "oauth.Properties";
        private const string UserKey = "server.User";

        private readonly IOAuthBearerAuthenticationProvider provider;
        private readonly ISecureDataFormat<AuthenticationTicket> ticketFormat;

        public BearerAuthenticationHandler(IOAuthBearerAuthenticationProvider provider, string key)
            : this(provider, new TicketDataFormat(key))
        {
        }

        public BearerAuthenticationHandler(IOAuthBearerAuthenticationProvider provider, ISecureDataFormat<AuthenticationTicket> ticketFormat)
        {
            this.provider = provider ?? new OAuthBearerAuthenticationProvider();
            this.ticketFormat = ticketFormat;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var ticket = await AuthenticateAsync(request);
            // Every request gets its own principal, anonymous without a ticket, so none is left over
            // from an earlier request on the same thread.
            var principal = new ClaimsPrincipal(ticket != null ? ticket.Identity : new ClaimsIdentity());
            var requestContext = request.GetRequestContext();
            if (requestContext == null)
            {
                requestContext = new HttpRequestContext();
                request.SetRequestContext(requestContext);
            }
            requestContext.Principal = principal;
            Thread.CurrentPrincipal = principal;
            if (ticket != null)
            {
                var environment = request.GetOwinEnvironment();
                environment[UserKey] = principal;
                environment[PropertiesKey] = ticket.Properties;
            }
            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<AuthenticationTicket> AuthenticateAsync(HttpRequestMessage request)
        {
            var owinRequest = new OwinRequest(request);

            AuthenticationHeaderValue authorization = request.Headers.Authorization;
            string headerToken = authorization != null
                && string.Equals(authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                ? authorization.Parameter
                : null;

            var tokenContext = new OAuthRequestTokenContext(owinRequest, headerToken);
            await provider.RequestToken(tokenContext);
            if (string.IsNullOrEmpty(tokenContext.Token)) return null;

            var ticket = ticketFormat.Unprotect(tokenContext.Token);
            if (ticket == null) return null;

            var expires = ticket.Properties.ExpiresUtc;
            if (expires.HasValue && expires.Value < DateTimeOffset.UtcNow) return null;

            var validateContext = new OAuthValidateIdentityContext(owinRequest, ticket);
            await provider.ValidateIdentity(validateContext);
            return validateContext.IsValidated ? validateContext.Ticket : null;
        }
    }
}
