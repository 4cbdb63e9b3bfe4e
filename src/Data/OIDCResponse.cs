/*
 * Two token reply shapes. OIDCResponse returns state alongside the access token, while
 * OIDCTokenResponse adds token type, ID token and scope.
 */
namespace VelvaBex.Data
{
    public class OIDCResponse
    {
        public string access_token { get; set;}
        /// <summary>
        /// In OAuth 2.0, expires_in gives the token lifetime in seconds.
        /// </summary>
        public int expires_in { get; set; }
        public string state { get; set; }
    }

    public class OIDCTokenResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string id_token { get; set; }
        public int expires_in { get; set; }
        public string scope { get; set; }
    }
}
