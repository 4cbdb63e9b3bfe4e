/*
 * Models a login confirmation reply: an approval flag inside Verification, plus redirect URI,
 * authorization code, state and a subscription flag.
 */
namespace VelvaBex.Data
{
    /// <summary>
    /// OfflineLoginConfirmResponse also uses this type.
    /// </summary>
    public class Verification
    {
        public bool approved { get; set; }
    }
    public class LoginConfirmResponse
    {
        public Verification verification { get; set; }
        public string redirectUri { get; set; }
        public string authorizationCode { get; set; }
        public string state { get; set; }
        public bool subscriptionCurrent { get; set; }
    }
}
