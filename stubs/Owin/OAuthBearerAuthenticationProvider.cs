// Stands in for Microsoft.Owin.Security.OAuth's bearer provider types (Owin is not served):
// IOAuthBearerAuthenticationProvider, OAuthBearerAuthenticationProvider and the contexts its two
// steps receive.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Microsoft.Owin.Security.OAuth
{
    public interface IOAuthBearerAuthenticationProvider
    {
        /// <summary>
        /// Called before the token is read; may set or replace context.Token.
        /// </summary>
        Task RequestToken(OAuthRequestTokenContext context);

        /// <summary>
        /// Called with the unprotected ticket; the identity is used only if the context stays
        /// validated.
        /// </summary>
        Task ValidateIdentity(OAuthValidateIdentityContext context);
    }

    /// <summary>
    /// Default provider: keeps the token found in the Authorization header and accepts every
    /// ticket that unprotects.
    /// </summary>
    public class OAuthBearerAuthenticationProvider : IOAuthBearerAuthenticationProvider
    {
        public virtual Task RequestToken(OAuthRequestTokenContext context)
        {
            return Task.FromResult<object>(null);
        }

        public virtual Task ValidateIdentity(OAuthValidateIdentityContext context)
        {
            return Task.FromResult<object>(null);
        }
    }

    public class OAuthRequestTokenContext
    {
        public OAuthRequestTokenContext(IOwinRequest request, string token)
        {
            Request = request;
            Token = token;
        }

        public IOwinRequest Request { get; private set; }

        /// <summary>
        /// The bearer token from the Authorization header, or null; whatever it holds after
        /// RequestToken is the token used.
        /// </summary>
        public string Token { get; set; }
    }

    public class OAuthValidateIdentityContext
    {
        /// <summary>
        /// Starts validated when the ticket carries an authenticated identity.
        /// </summary>
        public OAuthValidateIdentityContext(IOwinRequest request, AuthenticationTicket ticket)
        {
            if (ticket == null) { throw new ArgumentNullException("ticket"); }
            Request = request;
            Ticket = ticket;
            IsValidated = ticket.Identity != null && ticket.Identity.IsAuthenticated;
        }

        public IOwinRequest Request { get; private set; }

        public AuthenticationTicket Ticket { get; private set; }

        public bool IsValidated { get; private set; }

        public bool Validated()
        {
            IsValidated = true;
            return true;
        }

        public void Rejected()
        {
            IsValidated = false;
        }
    }
}
