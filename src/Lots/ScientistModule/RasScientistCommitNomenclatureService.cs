/*
 * Fetches scientist commit nomenclature records over HTTP from the service whose base address is
 * configured under the "ras" key. It can fetch either a filtered page or a single record looked up
 * by id or by lot number. Each method builds its own HttpClient and URL from that base plus
 * /api/RndCommitNomenclature, issues a GET and deserializes the JSON body with Newtonsoft.Json,
 * while the synchronous variants mirror the async ones but wait on .Result. A non-success status
 * yields an empty list or a default-constructed DTO rather than null, and a body that fails to
 * deserialize is reported through the injected DomainValidator with
 * RasScientist_CannotDeserialize.
 */
using Newtonsoft.Json;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace LanriZa.Lots.ScientistModule
{
    public class RasScientistCommitNomenclatureService
    {
        /// <summary>
        /// Used by every method only to report deserialization failures; it holds no request state.
        /// </summary>
        private readonly DomainValidator validator;

        public RasScientistCommitNomenclatureService(DomainValidator validator)
        {
            this.validator = validator;
        }

        /// <summary>
        /// Builds the filter query and returns one page of records. Every key is always written
        /// because null nullables interpolate to empty strings, so with limit 10 and everything
        /// else null the query carries limit=10 plus empty values such as offset= and
        /// organizationLotId=; booleans become True or False.
        /// </summary>
        public async Task<List<RndScientistCommitNomenclatureDto>> GetScientistsFromRasAsync(
            string textFilter = null,
            int limit = 10,
            int? offset = null,
            int? organizationLotId = null,
            bool? isParentOrganization = null,
            bool? hasAdditionalParts = null,
            bool? organizationScientistsWithParents = null
        )
        {
            using (var client = new HttpClient())
            {
                var uriBuilder = new UriBuilder(ConfigurationProvider.Configuration.Urls["ras"] + "/api/RndCommitNomenclature");

                // Starts from any query already present in the configured base address so its
                // parameters are kept, and the collection's ToString URL-encodes the combined
                // result.
                var queryPs = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryPs["textFilter"] = textFilter ?? "";
                queryPs["limit"] = $"{limit}";
                queryPs["offset"] = $"{offset}";
                queryPs["organizationLotId"] = $"{organizationLotId}";
                queryPs["isParentOrganization"] = $"{isParentOrganization}";
                queryPs["hasAdditionalParts"] = $"{hasAdditionalParts}";
                queryPs["organizationScientistsWithParents"] = $"{organizationScientistsWithParents}";

                uriBuilder.Query = queryPs.ToString();

                string uri = uriBuilder.ToString();

                client.DefaultRequestHeaders.Accept.Clear();

                var response = await client.GetAsync(uri);

                // Default result: a failed status skips deserialization and this empty list is
                // returned.
                var scientistCommitDtos = new List<RndScientistCommitNomenclatureDto>();

                if (response.IsSuccessStatusCode)
                {
                    var str = await response.Content.ReadAsStringAsync();

                    // A malformed body is turned into the domain error code instead of letting
                    // Newtonsoft's exception surface.
                    try
                    {
                        scientistCommitDtos = JsonConvert.DeserializeObject<List<RndScientistCommitNomenclatureDto>>(str);
                    }
                    catch (Exception)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }

                return scientistCommitDtos;
            }
        }
        /// <summary>
        /// Blocking counterpart of GetScientistsFromRasAsync; it has no
        /// organizationScientistsWithParents parameter, so that key is never sent from here.
        /// </summary>
        public List<RndScientistCommitNomenclatureDto> GetScientistsFromRas(
            string textFilter = null,
            int limit = 10,
            int? offset = null,
            int? organizationLotId = null,
            bool? isParentOrganization = null,
            bool? hasAdditionalParts = null
        )
        {
            using (var client = new HttpClient())
            {
                var uriBuilder = new UriBuilder(ConfigurationProvider.Configuration.Urls["ras"] + "/api/RndCommitNomenclature");

                var queryPs = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryPs["textFilter"] = textFilter ?? "";
                queryPs["limit"] = $"{limit}";
                queryPs["offset"] = $"{offset}";
                queryPs["organizationLotId"] = $"{organizationLotId}";
                queryPs["isParentOrganization"] = $"{isParentOrganization}";
                queryPs["hasAdditionalParts"] = $"{hasAdditionalParts}";

                uriBuilder.Query = queryPs.ToString();

                string uri = uriBuilder.ToString();

                client.DefaultRequestHeaders.Accept.Clear();

                // Waits synchronously for the response, holding the calling thread until the
                // request completes.
                var response = client.GetAsync(uri).Result;

                List<RndScientistCommitNomenclatureDto> scientistCommitDtos = new List<RndScientistCommitNomenclatureDto>();

                if (response.IsSuccessStatusCode)
                {
                    var str = response.Content.ReadAsStringAsync().Result;
                    try
                    {
                        scientistCommitDtos = JsonConvert.DeserializeObject<List<RndScientistCommitNomenclatureDto>>(str);
                    }
                    catch (Exception e)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }

                return scientistCommitDtos;
            }
        }

        /// <summary>
        /// Requests one record at /api/RndCommitNomenclature/{id}; the id is appended to the path,
        /// not sent as a query parameter.
        /// </summary>
        public async Task<RndScientistCommitNomenclatureDto> GetSingleScientistFromRasAsync(int id)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Clear();

                var response = await client.GetAsync(ConfigurationProvider.Configuration.Urls["ras"] + "/api/RndCommitNomenclature/" + id.ToString());

                // Returned unchanged when the status is not successful, so callers receive an
                // empty DTO rather than null.
                var scientist = new RndScientistCommitNomenclatureDto();

                if (response.IsSuccessStatusCode)
                {
                    var str = await response.Content.ReadAsStringAsync();
                    try
                    {
                        scientist = JsonConvert.DeserializeObject<RndScientistCommitNomenclatureDto>(str);
                    }
                    catch (Exception e)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }

                return scientist;
            }
        }
        /// <summary>
        /// Synchronous form of GetSingleScientistFromRasAsync with the same URL and the same
        /// fallback and error rules.
        /// </summary>
        public RndScientistCommitNomenclatureDto GetSingleScientistFromRas(int id)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Clear();

                var response = client.GetAsync(ConfigurationProvider.Configuration.Urls["ras"] + "/api/RndCommitNomenclature/" + id.ToString()).Result;

                var scientist = new RndScientistCommitNomenclatureDto();

                if (response.IsSuccessStatusCode)
                {
                    var str = response.Content.ReadAsStringAsync().Result;
                    try
                    {
                        scientist = JsonConvert.DeserializeObject<RndScientistCommitNomenclatureDto>(str);
                    }
                    catch (Exception e)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }

                return scientist;
            }
        }
        /// <summary>
        /// Looks the record up by lot number through the GetByNumber route instead of by id;
        /// otherwise it behaves like GetSingleScientistFromRas.
        /// </summary>
        public RndScientistCommitNomenclatureDto GetSingleScientistFromRasByLotNumber(int number)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Clear();

                var response = client.GetAsync(ConfigurationProvider.Configuration.Urls["ras"] + "/api/RndCommitNomenclature/GetByNumber/" + number.ToString()).Result;

                var scientist = new RndScientistCommitNomenclatureDto();

                if (response.IsSuccessStatusCode)
                {
                    var str = response.Content.ReadAsStringAsync().Result;
                    try
                    {
                        scientist = JsonConvert.DeserializeObject<RndScientistCommitNomenclatureDto>(str);
                    }
                    catch (Exception e)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }
                return scientist;
            }
        }
    }
}
