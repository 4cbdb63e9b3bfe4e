/*
 * Nests three classes so the body reads as activationCode, system and user, with user wrapping a
 * msft object that holds domain, username and encrypted credential.
 */
namespace VelvaBex.Data
{
    public class ActivationRequest
    {
        /// <summary>
        /// Inside ActivationRequest the name System means this nested class, so framework types
        /// here need global:: or full qualification.
        /// </summary>
        public class System
        {
            public string agentVersion { get; set; }
            public string machineName { get; set; }
            public string model { get; set; }
            public string os { get; set; }
            public string osName { get; set; }
            public string osVersion { get; set; }
            public string serialNumber { get; set; }
            public string vendor { get; set; }
        }
        public class Msft
        {
            public string domainName { get; set; }
            public string username { get; set; }
            /// <summary>
            /// The credential is a string, so encrypted bytes must already be text-encoded before
            /// assignment.
            /// </summary>
            public string encryptedCredential { get; set; }
        }
        public class User
        {
            public Msft msft { get; set; }
        }

        public string activationCode { get; set; }
        public System system { get; set; }

        public User user { get; set; }
    }
}
