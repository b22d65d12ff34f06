// Stands in for the sign-in server that issued the bearer tickets (not part of this code base):
// issues a protected ticket for a user id, user type and permission list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin.Security;
using Newtonsoft.Json;

namespace SignIn
{
    /// <summary>
    /// Tickets carry the user id as name and name-identifier claims, issued by the local authority
    /// (the only issuer the bearer provider accepts), and the properties "userId", "permissions"
    /// (a JSON list such as ["registerRnd#read"]) and "userType" ("rndUser", "rasUser", "emsUser",
    /// "rasOfficialUser", "rndSpecialityUser").
    /// </summary>
    public class SignInService
    {
        public const string AuthenticationType = "Bearer";

        private readonly ISecureDataFormat<AuthenticationTicket> ticketFormat;

        public SignInService(string key)
            : this(key, TimeSpan.FromHours(8))
        {
        }

        public SignInService(string key, TimeSpan lifetime)
        {
            ticketFormat = new TicketDataFormat(key);
            Lifetime = lifetime;
        }

        /// <summary>
        /// How long an issued token stays valid.
        /// </summary>
        public TimeSpan Lifetime { get; private set; }

        /// <summary>
        /// Returns the access token to send as "Authorization: Bearer ..." or as the access_token
        /// query.
        /// </summary>
        public string Issue(int userId, string userType, IEnumerable<string> permissions)
        {
            var id = userId.ToString(CultureInfo.InvariantCulture);
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, id, ClaimValueTypes.Integer32, ClaimsIdentity.DefaultIssuer),
                new Claim(ClaimTypes.Name, id, ClaimValueTypes.String, ClaimsIdentity.DefaultIssuer)
            }, AuthenticationType);

            var properties = new AuthenticationProperties();
            properties.Dictionary["userId"] = id;
            properties.Dictionary["permissions"] = JsonConvert.SerializeObject((permissions ?? Enumerable.Empty<string>()).ToList());
            properties.Dictionary["userType"] = userType;
            var now = DateTimeOffset.UtcNow;
            properties.IssuedUtc = now;
            properties.ExpiresUtc = now.Add(Lifetime);

            return ticketFormat.Protect(new AuthenticationTicket(identity, properties));
        }
    }
}
