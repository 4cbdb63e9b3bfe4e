/*
 * Groups string constants by region: names for stored credential and key material, the public key
 * type labels, Windows profile field names, request names, local paths, character sets and public
 * key PEM lines. Every member is a const, so its value is compiled into each caller, and changing
 * one means rebuilding every project that uses it.
 */
using System;

namespace VelvaBex.Const
{
    public class Constant
    {
        #region Registry
        /// <summary>
        /// In the Registry region each name equals its own value, so the constant's text can serve
        /// as the lookup name.
        /// </summary>
        public const string ENCRYPTEDPROTECTEDPASSWORD = "ENCRYPTEDPROTECTEDPASSWORD";

        public const string SCRAMBLEDAESKEY = "SCRAMBLEDAESKEY";

        public const string ENCRYPTEDSEGMENT = "ENCRYPTEDSEGMENT";

        public const string INITIALIZATIONVECTOR = "INITIALIZATIONVECTOR";

        public const string PUBLICKEY = "PUBLICKEY";

        public const string PUBLICKEYTYPE = "PUBLICKEYTYPE";
        #endregion

        #region Publickeytype
        /// <summary>
        /// EC and RSA are the only two labels grouped under Publickeytype.
        /// </summary>
        public const string EC = "EC";
        public const string RSA = "RSA";
        #endregion

        #region Windows User Profile
        public const string DOMAIN = "DOMAIN";
        public const string MACHINEUSERID = "MACHINEUSERID";
        #endregion

        #region URL
        public const string LoginActivateRequest = "LoginActivateRequest";
        public const string NewUserRequest = "NewUserRequest";
        public const string RequestSyncAttempt = "RequestSyncAttempt";
        public const string LoginRequest = "LoginRequest";
        public const string GetSecretDetails = "GetSecretDetails";
        public const string LoginConfirm = "LoginConfirm";
        public const string OfflineLoginRequest = "OfflineLoginRequest";
        public const string OfflineLoginConfirm = "OfflineLoginConfirm";
        /// <summary>
        /// This is the only request constant whose value differs from its name; the value is
        /// ConvertToProtectedString.
        /// </summary>
        public const string ToProtectedString = "ConvertToProtectedString";
        public const string Status = "Status";
        public const string TWRegistrationStatus = "TWRegistrationStatus";
        #endregion

        #region String
        public const string logdirectory = "C:\\\\Logs\\\\";
        public const string inidirectory = "C:\\\\tini\\\\";
        public const string filepath = "C:\\\\tini\\\\obromex.ini";
        /// <summary>
        /// The lowercase set has 25 letters and leaves out 'l'. The uppercase set below also has 25
        /// and leaves out 'I'.
        /// </summary>
        public const string lowercaseChars = "abcdefghijkmnopqrstuvwxyz";
        public const string uppercaseChars = "ABCDEFGHJKLMNOPQRSTUVWXYZ";
        public const string numberChars = "0123456789";
        public const string specialChars = "!$<>^%";
        /// <summary>
        /// Concatenating prefix, a key body and suffix gives PEM text. The suffix starts with CRLF,
        /// so the body needs no trailing line break of its own.
        /// </summary>
        public const string prefix = "-----BEGIN PUBLIC KEY-----\r\n";
        public const string suffix = "\r\n-----END PUBLIC KEY-----\r\n";
        #endregion
    }
}
