using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using VelvaBex.Pipes;
using VelvaBex.Util;
using Xunit;

namespace VelvaBex.Tests
{
    /// <summary>
    /// The commands that need no sign-in server.
    /// </summary>
    public class PipeCommandTests
    {
        [Fact]
        public void StatusAnswers()
        {
            Assert.Equal(new[] { "ObroMex Authorization Status" }, Service.Send("Status"));
        }

        [Fact]
        public void UnknownCommandIsRefused()
        {
            Assert.Equal(new[] { "Error,Unrecognized Command", "Error,Unrecognized Command" }, Service.Send("Reboot", "LoginConfirm,only-a-secret"));
        }

        [Fact]
        public void RegistrationStatusFollowsTheSetting()
        {
            Service.SaveSettings("https://localhost:1", "client", "secret", true);
            Assert.Equal(new[] { "True" }, Service.Send("TWRegistrationStatus"));
            Service.SaveSettings("https://localhost:1", "client", "secret", false);
            Assert.Equal(new[] { "False" }, Service.Send("TWRegistrationStatus"));
        }

        [Fact]
        public void SecretDetailsComeFromTheSettings()
        {
            Service.SaveSettings("https://localhost:1", "client-7", "secret-7", true);
            string[] parts = Service.Send("GetSecretDetails")[0].Split(',');
            Assert.Equal("client-7", parts[0]);
            Assert.Equal("secret-7", parts[1]);
            Assert.Matches("^[0-9a-f]{32}$", parts[2]);
        }

        [Fact]
        public void OfflineLoginRequestEchoesUserAndCode()
        {
            Assert.Equal(new[] { "bob,123456" }, Service.Send("OfflineLoginRequest,bob,123456"));
            // One error line only: the next request on the connection gets its own reply.
            Assert.Equal(new[] { "Error,Invalid userName Or Code", "ObroMex Authorization Status" },
                Service.Send("OfflineLoginRequest,,123456", "Status"));
        }

        [Fact]
        public void OfflineLoginConfirmGivesThePasswordForTheKeySegment()
        {
            string code;
            using (Aes aes = ObroMexCryptoLib.CreateMyAes())
            {
                var ini = new ObromexIniParser(Service.IniPath);
                ini.AddObromexIniSetting("carol", "PUBLICKEYTYPE", "RSA");
                ini.AddObromexIniSetting("carol", "INITIALIZATIONVECTOR", ObroMexCryptoLib.ByteArrayToStringHex(aes.IV));
                ini.AddObromexIniSetting("carol", "ENCRYPTEDPROTECTEDPASSWORD", ObroMexCryptoLib.ByteArrayToStringHex(
                    ObroMexCryptoLib.EncryptProtectedPasswordToBytes_Aes("Pa55,word", aes.Key, aes.IV)));
                ini.AddObromexIniSetting("carol", "SCRAMBLEDAESKEY", ObroMexCryptoLib.ByteArrayToStringHex(ObroMexCryptoLib.ScrambleAeskey(aes)));
                ini.SaveObromexIniSetting();
                code = ObroMexCryptoLib.KeySegToEncrypt(aes);
            }
            string stored = File.ReadAllText(Service.IniPath);

            // The licensed component refuses a new key segment, so the password stays under the
            // old key, and the code gives it again.
            Assert.Equal(new[] { "User\tCORP\tcarol\tPa55,word\t0\tend", "User\tCORP\tcarol\tPa55,word\t0\tend" },
                Service.Send("OfflineLoginConfirm,CORP,carol," + code, "OfflineLoginConfirm,CORP,carol," + code));
            Assert.Equal(stored, File.ReadAllText(Service.IniPath));
        }

        [Fact]
        public void OfflineLoginConfirmRefusesBadInput()
        {
            // An empty field gets one error line; the next request still gets its own reply.
            Assert.Equal(new[] { "Error,Invalid params", "ObroMex Authorization Status" },
                Service.Send("OfflineLoginConfirm,CORP,,123", "Status"));
            // A user with nothing stored gets no password.
            Assert.Equal(new[] { "Error\tError, Confirm failed.\tend" }, Service.Send("OfflineLoginConfirm,CORP,nobody,000000000000"));
        }

        [Fact]
        public void PipeStreamReaderReadsWholeMessagesOfItsOwnTypeOnly()
        {
            using (var server = new NamedPipeServerStream("VelvaBexReaderTest", PipeDirection.InOut))
            using (var client = new NamedPipeClientStream(".", "VelvaBexReaderTest", PipeDirection.InOut))
            {
                string large = new string('x', 1 << 20);
                var writing = new Thread(() =>
                {
                    server.WaitForConnection();
                    new PipeStreamWriter<string>(server).WriteObject(large);
                    new PipeStreamWriter<object>(server).WriteObject(new Version(1, 0));
                });
                writing.Start();
                client.Connect(5000);
                var reader = new PipeStreamReader<string>(client);
                // A message longer than one read of the pipe gives is read whole.
                Assert.Equal(large, reader.ReadObject());
                // A message of another type is refused before any object of it is made.
                Assert.Throws<SerializationException>(() => reader.ReadObject());
                writing.Join();
            }
        }

        [Fact]
        public void StopEndsTheListener()
        {
            var server = new ObroMexPipeServer<string>("VelvaBexStopTest");
            server.Start();
            server.Stop();
            // Give the listener the moment it takes to close the pipe that Stop connected to.
            Thread.Sleep(500);
            using (var client = new NamedPipeClientStream(".", "VelvaBexStopTest", PipeDirection.InOut))
            {
                Assert.Throws<TimeoutException>(() => client.Connect(1500));
            }
        }
    }
}
