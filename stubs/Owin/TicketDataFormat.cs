// Stands in for Microsoft.Owin.Security's ticket data format and data protection (Owin is not
// served): a ticket's claims and properties as JSON, encrypted with AES and signed with
// HMAC-SHA256, both keys derived from one key string.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security
{
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private const int IvLength = 16;
        private const int MacLength = 32;

        private readonly byte[] encryptionKey;
        private readonly byte[] signingKey;

        /// <summary>
        /// The Owin TicketDataFormat is built from an IDataProtector, not a key string; here the
        /// protection depends only on this string, so a ticket unprotects only with an instance
        /// given the same string, and a null or empty key throws.
        /// </summary>
        public TicketDataFormat(string key)
        {
            if (string.IsNullOrEmpty(key)) { throw new ArgumentException("A key is required.", "key"); }
            encryptionKey = DeriveKey(key, "encryption");
            signingKey = DeriveKey(key, "signing");
        }

        public string Protect(AuthenticationTicket data)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            // The Owin format writes tickets with its own binary ticket serializer; this stub
            // writes them as JSON, so protected text from one cannot be read by the other.
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(TicketData.From(data)));

            byte[] iv;
            byte[] cipher;
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.GenerateIV();
                iv = aes.IV;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
            }

            var result = new byte[IvLength + cipher.Length + MacLength];
            Buffer.BlockCopy(iv, 0, result, 0, IvLength);
            Buffer.BlockCopy(cipher, 0, result, IvLength, cipher.Length);
            var mac = ComputeMac(result, IvLength + cipher.Length);
            Buffer.BlockCopy(mac, 0, result, IvLength + cipher.Length, MacLength);
            return ToBase64Url(result);
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            // Only cryptographic, format and JSON errors turn into null here, and any other
            // exception reaches the caller; the Owin format's Unprotect returns null for every
            // exception it meets while unprotecting.
            try
            {
                var bytes = FromBase64Url(protectedText);
                if (bytes == null || bytes.Length < IvLength + 16 + MacLength) return null;

                var signedLength = bytes.Length - MacLength;
                var mac = ComputeMac(bytes, signedLength);
                var difference = 0;
                for (var i = 0; i < MacLength; i++)
                {
                    difference |= mac[i] ^ bytes[signedLength + i];
                }
                if (difference != 0) return null;

                var iv = new byte[IvLength];
                Buffer.BlockCopy(bytes, 0, iv, 0, IvLength);
                byte[] plain;
                using (var aes = Aes.Create())
                {
                    aes.Key = encryptionKey;
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        plain = decryptor.TransformFinalBlock(bytes, IvLength, signedLength - IvLength);
                    }
                }

                var data = JsonConvert.DeserializeObject<TicketData>(Encoding.UTF8.GetString(plain));
                return data == null ? null : data.ToTicket();
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private byte[] ComputeMac(byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(signingKey))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        private static byte[] DeriveKey(string key, string purpose)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose));
            }
        }

        private static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var base64 = text.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
                case 1: return null;
            }
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// The serialized shape of a ticket.
        /// </summary>
        private class TicketData
        {
            public string AuthenticationType { get; set; }
            public string NameClaimType { get; set; }
            public string RoleClaimType { get; set; }
            public List<ClaimData> Claims { get; set; }
            public Dictionary<string, string> Properties { get; set; }

            public static TicketData From(AuthenticationTicket ticket)
            {
                var identity = ticket.Identity;
                return new TicketData
                {
                    AuthenticationType = identity.AuthenticationType,
                    NameClaimType = identity.NameClaimType,
                    RoleClaimType = identity.RoleClaimType,
                    Claims = identity.Claims.Select(c => new ClaimData
                    {
                        Type = c.Type,
                        Value = c.Value,
                        ValueType = c.ValueType,
                        Issuer = c.Issuer,
                        OriginalIssuer = c.OriginalIssuer
                    }).ToList(),
                    Properties = new Dictionary<string, string>(ticket.Properties.Dictionary)
                };
            }

            public AuthenticationTicket ToTicket()
            {
                var identity = new ClaimsIdentity(
                    (Claims ?? new List<ClaimData>()).Select(c => new Claim(c.Type, c.Value, c.ValueType, c.Issuer, c.OriginalIssuer)),
                    AuthenticationType, NameClaimType, RoleClaimType);
                return new AuthenticationTicket(identity, new AuthenticationProperties(Properties ?? new Dictionary<string, string>()));
            }
        }

        private class ClaimData
        {
            public string Type { get; set; }
            public string Value { get; set; }
            public string ValueType { get; set; }
            public string Issuer { get; set; }
            public string OriginalIssuer { get; set; }
        }
    }
}
