/*
 * Holds an access token, its expiry and its token type as strings.
 */
namespace LanriZa.Infrastructure.OAuth
{
    public class TokenResponse
    {
        public string Access_token { get; set; }
        public string Expires_in { get; set; }
        public string Token_type { get; set; }
    }
}
