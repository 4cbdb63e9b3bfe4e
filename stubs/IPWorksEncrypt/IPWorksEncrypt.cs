// STAND-IN for the licensed IPWorks Encrypt component (nsoftware.IPWorksEncrypt), which NuGet does
// not serve and whose runtime licence cannot be had here. It holds only the members that
// ObroMexCryptoLib.EncryptKeySeg uses. Encrypt() always refuses, whatever RuntimeLicense holds, so
// OutputMessage and OutputMessageB stay null: there is no key and no way past the licence check.
using System;
using System.Collections.Generic;

namespace nsoftware.IPWorksEncrypt
{
    public enum EccKDFHashAlgorithms { hcSha1, hcSha224, hcSha256, hcSha384, hcSha512 }

    public enum RsaHashAlgorithms { hcSha1, hcSha224, hcSha256, hcSha384, hcSha512 }

    public class ECCKey
    {
        public ECCKey() { }

        /// <summary>
        /// A public key from the two coordinates of its point; PublicKey holds the uncompressed
        /// point in hex.
        /// </summary>
        public ECCKey(byte[] x, byte[] y, int format)
        {
            PublicKey = "04" + BitConverter.ToString(x).Replace("-", "") + BitConverter.ToString(y).Replace("-", "");
        }

        public string PublicKey { get; set; }
    }

    public class RSAKey
    {
        public string PublicKey { get; set; }
    }

    /// <summary>
    /// What the two components share: the licence, the message in and out, and the settings.
    /// </summary>
    public abstract class LicensedEncryptor
    {
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public string RuntimeLicense { get; set; }
        public string InputMessage { get; set; }
        public bool UseHex { get; set; }
        public string OutputMessage { get; private set; }
        public byte[] OutputMessageB { get; private set; }

        /// <summary>
        /// Takes a "Name=value" setting.
        /// </summary>
        public string Config(string configurationString)
        {
            int n = configurationString.IndexOf('=');
            settings[configurationString.Substring(0, n)] = configurationString.Substring(n + 1);
            return "";
        }

        public void Encrypt()
        {
            throw new InvalidOperationException("No valid runtime licence was given: this component cannot encrypt without one.");
        }
    }

    public class Ecc : LicensedEncryptor
    {
        public ECCKey RecipientKey { get; } = new ECCKey();
        public EccKDFHashAlgorithms KDFHashAlgorithm { get; set; }
    }

    public class Rsa : LicensedEncryptor
    {
        public RSAKey RecipientKey { get; } = new RSAKey();
        public bool UseOAEP { get; set; }
        public RsaHashAlgorithms HashAlgorithm { get; set; }
    }
}
