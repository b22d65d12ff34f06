/*
 * Proxies calls to a remote service whose base address is the configured "ras" URL, and defines
 * the small DTOs its JSON responses are read into. Each method creates its own HttpClient, blocks
 * on the request with .Result and reads the body only on a success status. On failure, creation
 * returns null for both a failed status and unreadable JSON. Preview and the UIN check return null
 * on a failed status but throw on unreadable JSON. The representative import reports a failed
 * status through the domain validator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Portal.Application.Models;
using Newtonsoft.Json;
using EmsEnums = LanriZa.Ems.Enums;

namespace LanriZa.Portal.Application
{
    /// <summary>
    /// Body of a successful create response; only Code is read from it.
    /// </summary>
    public class GeneratedCode
    {
        public string Code { get; set; }
    }

    public class GeneratedStructureData
    {
        public string StructuredData { get; set; }
    }

    /// <summary>
    /// Body of the UIN check response, read into a single Exists flag.
    /// </summary>
    public class CheckUin
    {
        public bool Exists { get; set; }
    }

    /// <summary>
    /// Item shape posted to the import endpoint, built from the Ems model of the same name.
    /// </summary>
    public class AuthorizedRepresentative
    {
        public string Email { get; set; }
        public string Phone { get; set; }
        public string FullName { get; set; }
        public int RelatedEntityId { get; set; }
        public int RepresentativeType { get; set; }
        public AuthorizedRepresentativeState? State { get; set; }
    }

    public class RasApplicationProxyService
    {
        private readonly DomainValidator validator;

        public RasApplicationProxyService(DomainValidator validator)
        {
            this.validator = validator;
        }

        public GeneratedCode CreateApplicationWithCode(PortalApplication application)
        {
            using (var client = new HttpClient())
            {
                var url = new UriBuilder($"{ConfigurationProvider.Configuration.Urls["ras"]}/api/Public/Application").ToString();
                var response = client
                    .PostAsJsonAsync(url, application)
                    .Result;

                GeneratedCode structuredData = null;

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = response.Content.ReadAsStringAsync().Result;
                    try
                    {
                        structuredData = JsonConvert.DeserializeObject<GeneratedCode>(responseContent);
                    }
                    catch (Exception)
                    {
                    }
                }

                return structuredData;
            }
        }

        public GeneratedStructureData GetApplicationByCode(string code)
        {
            using (var client = new HttpClient())
            {
                // A null code becomes an empty path segment. Escaping keeps characters such as '/'
                // inside one segment, so "A/B" is sent as "A%2FB".
                var url = new UriBuilder($"{ConfigurationProvider.Configuration.Urls["ras"]}/api/Public/ApplicationPreview/{Uri.EscapeDataString(code ?? string.Empty)}").ToString();
                var response = client
                    .GetAsync(url)
                    .Result;

                GeneratedStructureData structuredData = null;

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = response.Content.ReadAsStringAsync().Result;
                    try
                    {
                        structuredData = JsonConvert.DeserializeObject<GeneratedStructureData>(responseContent);
                    }
                    catch (Exception)
                    {
                        // The new exception carries no message or inner exception, so the JSON
                        // error details are not passed on.
                        throw new Exception();
                    }
                }

                return structuredData;
            }
        }

        public CheckUin CheckUin(string uin)
        {
            using (var client = new HttpClient())
            {
                // Uses the same escaping as the preview URL; a null uin requests an empty segment.
                var url = new UriBuilder($"{ConfigurationProvider.Configuration.Urls["ras"]}/api/Public/CheckUin/{Uri.EscapeDataString(uin ?? string.Empty)}").ToString();
                var response = client
                    .GetAsync(url)
                    .Result;

                CheckUin checkUin = null;

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = response.Content.ReadAsStringAsync().Result;
                    try
                    {
                        checkUin = JsonConvert.DeserializeObject<CheckUin>(responseContent);
                    }
                    catch (Exception)
                    {
                        throw new Exception();
                    }
                }

                return checkUin;
            }
        }

        /// <summary>
        /// The incoming request must carry an Authorization header, which is forwarded unchanged.
        /// Without it, request.Headers.Authorization is null and its ToString call fails.
        /// </summary>
        public void ImportAuthorizedRepresentatives(ICollection<Ems.Models.AuthorizedRepresentative> authorizedRepresentative, HttpRequestMessage request)
        {
            // Select is lazy, so the mapping runs at ToList inside the post call. A representative
            // with no LotNumber therefore throws after the client is set up but before anything is
            // sent. Added and Erased map to local states of the same name, and any other state
            // becomes null.
            var authorizedRepresentatives = authorizedRepresentative.Select(s => new AuthorizedRepresentative
            {
                Email = s.Email,
                FullName = s.FullName,
                RelatedEntityId = s.LotNumber.Value,
                RepresentativeType = 1, //Това е лице,притежаващо разрешително от РАС.
                Phone = s.Phone,
                State = s.State == EmsEnums.AuthorizedRepresentativeStateEnum.Added ? AuthorizedRepresentativeState.Added : s.State == Ems.Enums.AuthorizedRepresentativeStateEnum.Erased ? AuthorizedRepresentativeState.Erased : (AuthorizedRepresentativeState?) null
            });

            using (var client = new HttpClient())
            {

                var url = new UriBuilder($"{ConfigurationProvider.Configuration.Urls["ras"]}/api/EmsApplication/Rnd/ImportAuthorizedRepresentatives").ToString();
                client.DefaultRequestHeaders.Add("Authorization", request.Headers.Authorization.ToString());
                // Wrapping the list in an object makes the body a JSON object with a single Data
                // array.
                var response = client
                    .PostAsJsonAsync(url, new
                    {
                        Data = authorizedRepresentatives.ToList()
                    }
                    )
                    .Result;

                if (!response.IsSuccessStatusCode)
                {
                    // Reports the failure with the error code for a representative that could not
                    // be added; the response body is not read.
                    validator.ThrowErrorMessage(Infrastructure.DomainValidation.SystemErrorCode.RasScientist_CannotAddAuthoriedRepresentative);
                }
            }
        }
    }
}
