// Stands in for Microsoft.Owin.Security.AuthenticationProperties (Owin is not served): the
// string dictionary carried by a ticket, with the issue and expiry times kept in it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// Only the issue and expiry times are exposed here, whereas Owin's class also offers
    /// IsPersistent, RedirectUri and AllowRefresh over the same dictionary.
    /// </summary>
    public class AuthenticationProperties
    {
        internal const string IssuedUtcKey = ".issued";
        internal const string ExpiresUtcKey = ".expires";

        public AuthenticationProperties()
            : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedUtcKey); }
            set { SetDate(IssuedUtcKey, value); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresUtcKey); }
            set { SetDate(ExpiresUtcKey, value); }
        }

        private DateTimeOffset? GetDate(string key)
        {
            string text;
            DateTimeOffset value;
            if (Dictionary.TryGetValue(key, out text)
                && DateTimeOffset.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value))
            {
                return value;
            }
            return null;
        }

        private void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
                Dictionary[key] = value.Value.UtcDateTime.ToString("r", CultureInfo.InvariantCulture);
            else
                Dictionary.Remove(key);
        }
    }
}
