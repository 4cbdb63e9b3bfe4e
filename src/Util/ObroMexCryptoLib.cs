/*
 * Splits an AES key so that it can be stored without four of its bytes. ScrambleAeskey returns a
 * copy of the key with bytes 5 to 8 replaced by random bytes. KeySegToEncrypt turns the real four
 * bytes into a 12-digit string, and EncryptKeySeg encrypts that string to a recipient's EC or RSA
 * public key. To decrypt, InputedKeySeg turns the recovered string back into bytes, and
 * DecryptPassword splices them into the stored key before running AES. Both scrambling calls must
 * read the same Aes instance.
 */
using log4net;
using nsoftware.IPWorksEncrypt;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VelvaBex.Util
{
    public class ObroMexCryptoLib
    {
        /// <summary>
        /// Starts as an empty array, and its private setter means only this class can replace it.
        /// </summary>
        public static object[] SegToEncrypt
        {
            get;
            private set;
        } = new object[0];

        public static byte KeyUnEncrypttoStore
        {
            get;
            private set;
        }

        /// <summary>
        /// Aes.Create gives a fresh random key and IV. With the default 256-bit key size, Key is 32
        /// bytes, which the fixed 32-byte buffers below depend on.
        /// </summary>
        public static Aes CreateMyAes()
        {
            return Aes.Create();
        }

        /// <summary>
        /// Key bytes k0..k31 come back as k0..k4, r0..r3, k9..k31, where r0..r3 are four new random
        /// bytes. The real bytes 5 to 8 are carried separately through KeySegToEncrypt and
        /// DecryptPassword.
        /// </summary>
        public static byte[] ScrambleAeskey(Aes myAes)
        {
            byte[] keySeg = new byte[32];
            byte[] keySeg4bytes = new byte[4];

            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(keySeg4bytes);
            }
            // A key longer than 32 bytes would overrun keySeg, and a shorter one leaves trailing
            // zeros.
            for (int i = 0; i < myAes.Key.Length; i++)
            {
                keySeg[i] = myAes.Key[i];
                // Subtracting 5 maps key positions 5..8 onto indexes 0..3 of the random segment.
                if (i > 4 && i < 9)
                {
                    keySeg[i] = keySeg4bytes[i - 5];

                }
            }

            return keySeg;
        }

        /// <summary>
        /// Writes key bytes 5 to 8 as four zero-padded three-digit decimals, so the result is
        /// always 12 digits. For example, bytes 7, 42, 200, 0 give "007042200000". A byte never
        /// exceeds 255, so the x &gt; 2 branch always adds exactly three digits.
        /// </summary>
        public static String KeySegToEncrypt(Aes myAes)
        {
            string keySegCode = "";
            for (int i = 5; i < 9; i++)
            {
                string s= Convert.ToString(myAes.Key[i]);
                int x = s.Length;
                if (x > 2)
                    keySegCode += s;
                else if (x == 2)
                    keySegCode += "0"+ s;
                else if (x == 1)
                    keySegCode += "00"+ s;
            }
            return keySegCode;
        }

        /// <summary>
        /// Reverses KeySegToEncrypt by parsing each group of three digits as one byte, so
        /// "007042200000" yields 7, 42, 200, 0. A null input returns four zero bytes. A string
        /// shorter than 12 characters throws IndexOutOfRangeException, and a group above 255 makes
        /// Convert.ToByte throw OverflowException.
        /// </summary>
        public static byte[] InputedKeySeg(string DecryptedKeySeg)
        {
            byte[] keySegByteArray = new byte[4];
            if (DecryptedKeySeg != null)
            {
                char[] splitKeySegChars = new char[DecryptedKeySeg.Length];
                for (int i = 0; i < DecryptedKeySeg.Length; i++)
                {
                    splitKeySegChars[i] = DecryptedKeySeg[i];
                }
                for (int i = 0; i < 4; i++)
                {
                    int j = i * 3;
                    string bm = splitKeySegChars[j].ToString()+ splitKeySegChars[j + 1].ToString() + splitKeySegChars[j + 2].ToString();
                    keySegByteArray[i] =Convert.ToByte(bm);
                }
            }

            return keySegByteArray;
        }

        /// <summary>
        /// Puts the recovered four bytes back at positions 5 to 8, the same positions
        /// ScrambleAeskey replaced, and then decrypts with the given IV. keyUnEncrypttoStore must
        /// hold at least 32 bytes, and a null ciphertext returns an empty string.
        /// </summary>
        public static string DecryptPassword(byte[] keyUnEncrypttoStore, byte[] RecoveredkeySegByteArray, byte[] IV, byte[] encrypted)
        {
            byte[] keySeg = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                keySeg[i] = keyUnEncrypttoStore[i];
                if (i > 4 && i < 9)
                {
                    keySeg[i] = RecoveredkeySegByteArray[i - 5];
                }
            }
            if (encrypted != null)
            {
                return  DecryptStringFromBytes_Aes(encrypted, keySeg,IV);


            }
            return "";
        }

        /// <summary>
        /// Appends each byte's decimal value with no separator, so bytes 1, 23 and bytes 12, 3 log
        /// the same text.
        /// </summary>
        public static void PrintByteArray(byte[] bytes, ILog log)
        {
            var sb = new StringBuilder("");
            foreach (var b in bytes)
                sb.Append(b);
            log.Info(sb.ToString());
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so 10, 255 gives "0aff".
        /// </summary>
        public static string ByteArrayToStringHex(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }

        /// <summary>
        /// Parses each character pair at an even index as one hex byte, so "0aff" gives 10, 255. An
        /// odd-length string throws on its last Substring call.
        /// </summary>
        public static byte[] StringHexToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Base64-encodes the UTF-8 bytes of the value, so "hi" gives "aGk=".
        /// </summary>
        public string ToBase64StringEx(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public byte[] ToByteArray(string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }


        /// <summary>
        /// Uses Aes defaults (CBC mode, PKCS7 padding) with the caller's key and IV. A null or
        /// empty password, key or IV throws ArgumentNullException.
        /// </summary>
        public static byte[] EncryptProtectedPasswordToBytes_Aes(string plainTextPW, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (plainTextPW == null || plainTextPW.Length <= 0)
                throw new ArgumentNullException("plainTextPW");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;



                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            //Write all data to the stream.
                            swEncrypt.Write(plainTextPW);
                        }
                        // Runs after the StreamWriter is disposed, which flushes and closes the
                        // CryptoStream and writes the final padded block. Reading the array
                        // earlier would leave that block out.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }


            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }


        /// <summary>
        /// Reverses EncryptProtectedPasswordToBytes_Aes and needs the same key and IV. The initial
        /// "null" value never reaches the caller, because ReadToEnd either returns the text or an
        /// exception propagates.
        /// </summary>
        public static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = "null";

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();


                        }
                    }
                }
            }

            return plaintext;
        }




        /// <summary>
        /// Encrypts the segment string with the IPWorks Encrypt Ecc or Rsa class, chosen by
        /// keytype, and returns the output as Base64. Both paths read the runtime license from the
        /// app setting nsoftware.Licencse.
        /// </summary>
        public static string EncryptKeySeg(string EccPublicKey, string SegToEncrypt, string keytype, string RSAPublicKeyHeaders, ILog log)
        {

            if (keytype == "EC")
            {
                Ecc ECTool = new Ecc();
                ECTool.RuntimeLicense = ConfigurationManager.AppSettings["nsoftware.Licencse"]; ;

                var publicKeyString = EccPublicKey;

                // Expects a hex string made of a two-character prefix followed by X and Y of equal
                // length. For example, 130 characters give 64 hex digits, or 32 bytes, per
                // coordinate.
                var publicKeyLength = (publicKeyString.Length - 2) / 2;

                // Split the key into 2 strings
                var publicKeyX = string.Join(string.Empty, publicKeyString.Skip(2).Take(publicKeyLength));
                var publicKeyY = string.Join(string.Empty, publicKeyString.Skip(publicKeyLength + 2));

                // Convert to byte arrays
                var publicKeyXBytes = StringHexToByteArray(publicKeyX);
                var publicKeyYBytes = StringHexToByteArray(publicKeyY);

                ECCKey eccKey = new ECCKey(publicKeyXBytes, publicKeyYBytes, 0);
              

                ECTool.InputMessage = SegToEncrypt;
                ECTool.RecipientKey.PublicKey = eccKey.PublicKey;
                // These settings choose AES-GCM with a 128-bit content key and SHA-256 key
                // derivation, and the recipient must decrypt with matching settings.
                ECTool.Config("StrictKeyValidation=true");
                ECTool.Config("UseAESGCM=true");
                ECTool.Config("EncryptionKeySize=128");
                ECTool.Config("AesGcmUseAllZeroIV=true");
                ECTool.KDFHashAlgorithm = EccKDFHashAlgorithms.hcSha256;
                // With UseHex off, the raw output is read from OutputMessageB and Base64-encoded
                // at the end.
                ECTool.UseHex = false;
       
                // Failures are logged and then rethrown unchanged, so callers still see the
                // original exception.
                try
                {
                
                    ECTool.Encrypt();
                }
                catch (Exception ex)
                {
                    log.Info("ex  " + ex.ToString());
                    throw;
                }
                return Convert.ToBase64String(ECTool.OutputMessageB);
            }
            else 
            {
                if (keytype == "RSA")
                {

                    Rsa RSATool = new Rsa();

                    RSATool.RuntimeLicense = ConfigurationManager.AppSettings["nsoftware.Licencse"]; ;
                    RSATool.Config("KeySize=2048");
                    //Set the Input message and the recipient key.

                    RSATool.InputMessage = SegToEncrypt;
                    RSATool.RecipientKey.PublicKey = RSAPublicKeyHeaders;
                    // Uses OAEP with SHA-256 as the main hash and SHA-1 for MGF1, and the
                    // recipient must use the same pair.
                    RSATool.UseOAEP = true;
                    RSATool.UseHex = false;
                    RSATool.Config("MGF1HashAlgorithm=SHA1");
                    RSATool.HashAlgorithm = RsaHashAlgorithms.hcSha256;
                   
                    //Perform the encryption.
                    try
                    {
                        RSATool.Encrypt();
                    }
                    catch (Exception ex)
                    {
                        log.Info("ex  " + ex.ToString());
                        throw;
                    }
                    
                    

                    log.Info(RSATool.OutputMessage);

                    

                    return Convert.ToBase64String(RSATool.OutputMessageB);
                }
                else 
                {
                    // Any other keytype, including null, returns an empty string instead of
                    // throwing.
                    return "";
                }

            }
        }







    }
}
