// Stands in for the sign-in server that issued the bearer tokens the back end accepts:
// "token" takes a user id, a user type and a permission list and answers {access_token,
// token_type, expires_in} with a ticket issued by SignIn.SignInService under the configured
// AuthenticationKey.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignIn;

namespace Servers
{
    internal sealed class SignInServer : HttpStandIn
    {
        private static readonly string[] UserTypes = { "rndUser", "rasUser", "emsUser", "rasOfficialUser", "rndSpecialityUser" };

        private readonly SignInService signInService;

        public SignInServer(string key)
        {
            signInService = new SignInService(key);
            Map("POST", "token", Token);
            Map("GET", "token", Token);
        }

        protected override string Name
        {
            get { return "sign-in"; }
        }

        /// <summary>
        /// Reads userId, userType and permissions from the query (GET), a form or a JSON body.
        /// Permissions may come as repeated values, one comma-separated value or a JSON list.
        /// </summary>
        private Reply Token(Call call)
        {
            string userIdText;
            string userType;
            List<string> permissions;

            if (call.Request.HttpMethod == "POST" && !call.IsForm && call.Body.TrimStart().StartsWith("{"))
            {
                var json = JObject.Parse(call.Body);
                userIdText = (string)json.GetValue("userId", StringComparison.OrdinalIgnoreCase);
                userType = (string)json.GetValue("userType", StringComparison.OrdinalIgnoreCase);
                var list = json.GetValue("permissions", StringComparison.OrdinalIgnoreCase);
                permissions = list == null || list.Type == JTokenType.Null
                    ? new List<string>()
                    : list.Type == JTokenType.Array ? list.Values<string>().ToList() : Split(new[] { (string)list });
            }
            else
            {
                var values = call.Request.HttpMethod == "POST" && call.IsForm ? call.Form() : call.Query;
                userIdText = values["userId"];
                userType = values["userType"];
                permissions = Split(values.GetValues("permissions"));
            }

            int userId;
            if (!int.TryParse(userIdText, out userId) || userId <= 0)
            {
                return Fail("userId must be a positive whole number.");
            }
            if (!UserTypes.Contains(userType))
            {
                return Fail("userType must be one of " + string.Join(", ", UserTypes) + ".");
            }

            return Reply.Json(new
            {
                access_token = signInService.Issue(userId, userType, permissions),
                token_type = "bearer",
                expires_in = (int)signInService.Lifetime.TotalSeconds,
                userId = userId,
                userType = userType,
                permissions = permissions
            });
        }

        private static List<string> Split(string[] values)
        {
            var result = new List<string>();
            foreach (var value in values ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(value)) continue;
                var text = value.Trim();
                if (text.StartsWith("["))
                {
                    result.AddRange(JsonConvert.DeserializeObject<List<string>>(text));
                }
                else
                {
                    result.AddRange(text.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0));
                }
            }
            return result.Distinct().ToList();
        }

        private static Reply Fail(string description)
        {
            return Reply.Json(new { error = "invalid_request", error_description = description }, 400);
        }
    }

    /// <summary>
    /// Reads the bearer ticket a caller passes on (header or access_token query) the way the back
    /// end does: it must unprotect with the shared key and not be expired.
    /// </summary>
    internal sealed class Tickets
    {
        private readonly ISecureDataFormat<AuthenticationTicket> format;

        public Tickets(string key)
        {
            format = new TicketDataFormat(key);
        }

        public AuthenticationTicket Read(Call call)
        {
            var token = call.Bearer ?? call.Query["access_token"];
            if (string.IsNullOrEmpty(token)) return null;
            var ticket = format.Unprotect(token);
            if (ticket == null) return null;
            var expires = ticket.Properties.ExpiresUtc;
            return expires.HasValue && expires.Value < DateTimeOffset.UtcNow ? null : ticket;
        }
    }
}
