/*
 * Token request fields in OAuth 2.0 snake_case, pairing client credentials with the authorization
 * code, grant type, redirect URI and state.
 */
namespace VelvaBex.Data
{
    public class OIDCRequest
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string code { get; set; }
        public string grant_type { get; set; }
        public string redirect_uri { get; set; }
        public string state { get; set; }
     
    }
}
