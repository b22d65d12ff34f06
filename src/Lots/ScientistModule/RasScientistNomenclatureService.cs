/*
 * Queries the configured "ras" service for a page of person nomenclature codes of a named
 * nomenclature and returns just the codes from the search result wrapper. The name becomes a path
 * segment under /api/Nomenclatures/Person, while textFilter, limit and offset go into the query
 * string, with a null filter sent as an empty value.
 */
using Newtonsoft.Json;
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.NomenclatureCode;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace LanriZa.Lots.ScientistModule
{
    public class RasScientistNomenclatureService
    {
        private readonly DomainValidator validator;

        public RasScientistNomenclatureService(DomainValidator validator)
        {
            this.validator = validator;
        }

        public async Task<ICollection<NomenclatureCode>> GetNomenclatureAsync(
            string nomenclatureName,
            int limit,
            int offset,
            string textFilter)
        {
            using (var client = new HttpClient())
            {
                var uriBuilder = new UriBuilder(ConfigurationProvider.Configuration.Urls["ras"] + $"/api/Nomenclatures/Person/{nomenclatureName}");

                var queryPs = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryPs["textFilter"] = textFilter ?? "";
                queryPs["limit"] = $"{limit}";
                queryPs["offset"] = $"{offset}";

                uriBuilder.Query = queryPs.ToString();

                string uri = uriBuilder.ToString();

                client.DefaultRequestHeaders.Accept.Clear();

                var response = await client.GetAsync(uri);

                // On a non-success status this freshly constructed wrapper is what gets unwrapped,
                // so the caller receives whatever its Result holds by default.
                var data = new SearchResultDto<NomenclatureCode>();

                if (response.IsSuccessStatusCode)
                {
                    var str = await response.Content.ReadAsStringAsync();
                    try
                    {
                        data = JsonConvert.DeserializeObject<SearchResultDto<NomenclatureCode>>(str);
                    }
                    catch (Exception e)
                    {
                        // Deserialization failures are reported with the same scientist error code
                        // used by the commit nomenclature service.
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }

                return data.Result;
            }
        }
    }
}
