/*
 * Builds a UserContext from the OAuth properties in a Web API request's OWIN environment. It falls
 * back to an UnauthorizedUserContext when those properties are absent or the user type is not
 * accepted.
 */
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using System;

namespace LanriZa.Infrastructure.OAuth
{
    public static class HttpRequestMessageExtension
    {
        public static UserContext GetUserContext(this HttpRequestMessage request)
        {
            if (!request.GetOwinEnvironment().ContainsKey("oauth.Properties")) return new UnauthorizedUserContext();
            var properties = request.GetOwinEnvironment()["oauth.Properties"] as AuthenticationProperties;

            var userId = Int32.Parse(properties.Dictionary["userId"]);
            var permissions = JsonConvert.DeserializeObject<List<string>>(properties.Dictionary["permissions"]);
            var userType = properties.Dictionary["userType"];

            // A type containing "rasUser" gets the representative flag. "emsUser", types
            // containing "rndUser" or "rasOfficialUser", and any type on a "permissionVerificator"
            // path are also accepted, with the flag set only for "rndUser".
            if (userType.Contains("rasUser"))
                return new UserContext(userId, permissions, true, userType);
            else if (userType != null && (userType == "emsUser" || userType.Contains("rndUser") || userType.Contains("rasOfficialUser") || request.RequestUri.AbsolutePath.Contains("permissionVerificator")))
                return new UserContext(userId, permissions, userType.Contains("rndUser"), userType);
            else
                return new UnauthorizedUserContext();
        }
    }
}
