/*
 * Registration body: an email address plus a nested Msft object with domain, username and
 * encrypted credential.
 */
namespace VelvaBex.Data
{
    public class RegisterNewUserRequest
    {
        public class Msft
        {
            public string domainName { get; set; }
            public string username { get; set; }
            public string encryptedCredential { get; set; }
        }

        public string emailAddress { get; set; }
        /// <summary>
        /// Qualified so it resolves to this class's Msft, a type distinct from
        /// ActivationRequest.Msft.
        /// </summary>
        public RegisterNewUserRequest.Msft msft { get; set; }
    }
}
