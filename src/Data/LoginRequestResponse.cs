/*
 * Declares four reply shapes for login requests. windowsLoginOffline holds a public key and its
 * type label. The three response classes share applicationName, applicationType and
 * enableTapToLogin but carry different attempt fields.
 */
namespace VelvaBex.Data
{
    /// <summary>
    /// No other class in this file references windowsLoginOffline.
    /// </summary>
    public class windowsLoginOffline
    {
        public string publicKey { get; set; }

        /// <summary>
        /// Constant.EC and Constant.RSA are the labels grouped under Publickeytype.
        /// </summary>
        public string publicKeyType { get; set; }
    }

    public class LoginRequestResponse
    {
        public string applicationName { get; set; }
        public string applicationType { get; set; }
        public bool enableTapToLogin { get; set; }
        public string loginAttemptUuid { get; set; }
        public string loginAttemptSecret { get; set; }
        public string returnUri { get; set; }
        /// <summary>
        /// Kept as a string, so no date parsing takes place when the object is filled.
        /// </summary>
        public string lastSyncedAt { get; set; }
    }

    public class LoginOfflineRequestResponse
    {
        public string applicationName { get; set; }
        public string applicationType { get; set; }
        public bool enableTapToLogin { get; set; }
        public string logincode { get; set; }
        public string code { get; set; }
        public string currentuser { get; set; }
    }
    /// <summary>
    /// Combines the attempt UUID and secret of LoginRequestResponse with the logincode, code and
    /// currentuser of the offline reply, but has no returnUri or lastSyncedAt.
    /// </summary>
    public class LoginActivateRequestResponse
    {
        public string applicationName { get; set; }
        public string applicationType { get; set; }
        public bool enableTapToLogin { get; set; }
        public string logincode { get; set; }
        public string loginAttemptUuid { get; set; }
        public string loginAttemptSecret { get; set; }
        public string code { get; set; }
        public string currentuser { get; set; }
    }
}
