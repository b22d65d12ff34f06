using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace LanriZa.Infrastructure.DomainValidation
{
    /// <summary>
    /// A request stopped by domain rules. Callers may catch it and read the codes; left uncaught,
    /// Web API sends its response as is: 400 Bad Request with the error codes in a JSON body.
    /// </summary>
    public class DomainErrorException : HttpResponseException
    {
        public DomainErrorException(params SystemErrorCode[] errorCodes)
            : base(CreateResponse(errorCodes))
        {
            ErrorMessages = errorCodes.Select(e => new DomainErrorMessage { DomainErrorCode = (int)e }).ToList();
        }

        public ICollection<DomainErrorMessage> ErrorMessages { get; }

        private static HttpResponseMessage CreateResponse(SystemErrorCode[] errorCodes)
        {
            var error = new HttpError(string.Join(", ", errorCodes))
            {
                ["errorMessages"] = errorCodes.Select(e => new { domainErrorCode = (int)e, name = e.ToString() }).ToList()
            };

            return new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new ObjectContent<HttpError>(error, new JsonMediaTypeFormatter())
            };
        }
    }

    /// <summary>
    /// One error of a DomainErrorException; DomainErrorCode holds the SystemErrorCode number.
    /// </summary>
    public class DomainErrorMessage
    {
        public int DomainErrorCode { get; set; }
    }
}
