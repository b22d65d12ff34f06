// Stands in for the helpdesk system that receives the portal's feedback (an outside system): a
// password grant at "api/token" for the account named in the configuration's
// FeedbackConfiguration, and "api/units/createSimple" that files a ticket, kept as a JSON file
// in a folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Servers
{
    internal sealed class HelpdeskServer : HttpStandIn
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly string username;
        private readonly string password;
        private readonly string folder;
        private readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
        private int lastId;

        public HelpdeskServer(string username, string password, string folder)
        {
            this.username = username;
            this.password = password;
            this.folder = folder;
            Directory.CreateDirectory(folder);
            lastId = Directory.GetFiles(folder, "unit-*.json")
                .Select(f => Path.GetFileNameWithoutExtension(f).Substring(5))
                .Select(n => { int id; return int.TryParse(n, out id) ? id : 0; })
                .DefaultIfEmpty(0)
                .Max();
            Map("POST", "api/token", Token);
            Map("POST", "api/units/createSimple", CreateSimple);
        }

        protected override string Name
        {
            get { return "helpdesk"; }
        }

        /// <summary>
        /// Resource owner password grant: answers {token_type, access_token, expires_in}, or
        /// {error, error_description} with 400.
        /// </summary>
        private Reply Token(Call call)
        {
            var form = call.Form();
            if (form["grant_type"] != "password")
            {
                return Reply.Json(new { error = "unsupported_grant_type", error_description = "Only the password grant is supported." }, 400);
            }
            if (string.IsNullOrEmpty(username) || form["username"] != username || form["password"] != password)
            {
                return Reply.Json(new { error = "invalid_grant", error_description = "The user name or password is incorrect." }, 400);
            }

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.Add(TokenLifetime);
            return Reply.Json(new
            {
                token_type = "Bearer",
                access_token = token,
                expires_in = ((int)TokenLifetime.TotalSeconds).ToString()
            });
        }

        private class Unit
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string IssuerEmail { get; set; }
        }

        /// <summary>
        /// Files a ticket from {Name, Description, IssuerEmail} and answers {ResultCode: 1, Data};
        /// missing fields give {ResultCode: 2, Errors} and a token that was not issued 401.
        /// </summary>
        private Reply CreateSimple(Call call)
        {
            DateTime expires;
            var token = call.Bearer;
            if (token == null || !tokens.TryGetValue(token, out expires) || expires < DateTime.UtcNow)
            {
                return Reply.Json(Failure("token", "The access token is missing or not valid."), 401);
            }

            var unit = call.Json<Unit>();
            var errors = new Dictionary<string, List<string>>();
            if (string.IsNullOrWhiteSpace(unit?.Name)) errors["Name"] = new List<string> { "Name is required." };
            if (string.IsNullOrWhiteSpace(unit?.Description)) errors["Description"] = new List<string> { "Description is required." };
            if (string.IsNullOrWhiteSpace(unit?.IssuerEmail)) errors["IssuerEmail"] = new List<string> { "IssuerEmail is required." };
            if (errors.Count > 0)
            {
                return Reply.Json(new { ResultCode = 2, Errors = errors, Data = unit });
            }

            var id = Interlocked.Increment(ref lastId);
            var ticket = new
            {
                Id = id,
                unit.Name,
                unit.Description,
                unit.IssuerEmail,
                CreateDate = DateTime.Now
            };
            File.WriteAllText(Path.Combine(folder, "unit-" + id + ".json"), JsonConvert.SerializeObject(ticket, Formatting.Indented));
            return Reply.Json(new { ResultCode = 1, Errors = new Dictionary<string, List<string>>(), Data = ticket });
        }

        private static object Failure(string key, string message)
        {
            return new { ResultCode = 2, Errors = new Dictionary<string, List<string>> { { key, new List<string> { message } } } };
        }
    }
}
