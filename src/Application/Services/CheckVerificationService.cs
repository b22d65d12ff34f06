using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanriZa.Application.Services
{
    /// <summary>
    /// Checks on uploaded application files before they are read.
    /// </summary>
    public static class CheckVerificationService
    {
        /// <summary>
        /// True when the text is one well-formed JSON value; empty text is not.
        /// </summary>
        public static bool IsValidJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
