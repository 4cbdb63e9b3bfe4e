/*
 * Has the same fields as LoginConfirmResponse, including the shared Verification type, for the
 * offline confirmation reply.
 */
namespace VelvaBex.Data
{
    public class OfflineLoginConfirmResponse
    {
        public Verification verification { get; set; }
        public string redirectUri { get; set; }
        public string authorizationCode { get; set; }
        public string state { get; set; }
        public bool subscriptionCurrent { get; set; }
    }
}
