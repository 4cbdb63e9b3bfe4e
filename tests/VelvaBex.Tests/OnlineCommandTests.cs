using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using VelvaBex.Util;
using Xunit;

namespace VelvaBex.Tests
{
    /// <summary>
    /// The commands that call the sign-in server: the stand-in in stubs/SignInServer, started by
    /// the test command with the address and activation code given here, and with its activations
    /// reporting system details two days old.
    /// </summary>
    public class OnlineCommandTests
    {
        static readonly string Url = Environment.GetEnvironmentVariable("VELVABEX_SIGNIN_URL");
        static readonly string Code = Environment.GetEnvironmentVariable("VELVABEX_SIGNIN_CODE");

        /// <summary>
        /// Activates the machine through the pipe and keeps the client id and secret, as the
        /// credential provider does; returns the reply's fields.
        /// </summary>
        static string[] Activate(string usertype, string password)
        {
            Service.SaveSettings(Url, "", "", false);
            string[] reply = Service.Send(string.Format("LoginActivateRequest,CORP,{0},{0}@example.com,{1},{2}", usertype, password, Code))[0].Split(',');
            var cp = new CustomTWCPInstaller();
            Service.SaveSettings(Url, cp.ToUnprotectedString(reply[0]), cp.ToUnprotectedString(reply[1]), true);
            return reply;
        }

        static string Call(string method, string path, string json = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + "/endpoint-api/v1/" + path);
            request.Method = method;
            if (json != null)
            {
                request.ContentType = "application/json";
                using (var body = request.GetRequestStream())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    body.Write(bytes, 0, bytes.Length);
                }
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void LoginActivateRequestActivatesWithTheCode()
        {
            string[] refused = Service.Send("LoginActivateRequest,CORP,dave,dave@example.com,pw,WRONG-CODE", "Status");
            Assert.StartsWith("Error,", refused[0]);
            Assert.Equal("ObroMex Authorization Status", refused[1]);

            string[] reply = Activate("dave", "Dave-pw1");
            Assert.Equal(5, reply.Length);
            Assert.Matches("^[0-9a-f]{32}$", new CustomTWCPInstaller().ToUnprotectedString(reply[0]));
            Assert.True(Guid.TryParse(reply[2], out _) && Guid.TryParse(reply[3], out _));
            // A usertype other than "Entra ID User" is the user name: the phone approves "dave".
            string[] attempt = Service.Send("LoginRequest")[0].Split(',');
            Call("POST", "loginAttempts/" + attempt[0] + "/approve", "{\"username\":\"dave\"}");
        }

        [Fact]
        public void NewUserRequestRegistersAndRecordsTheUser()
        {
            Activate("erin", "Erin-pw1");
            string[] secret = Service.Send("GetSecretDetails")[0].Split(',');

            string[] reply = Service.Send(string.Format("NewUserRequest,{0},{1},CORP,frank,frank@example.com,Frank-pw1", secret[0], secret[1]))[0].Split(',');

            Assert.True(Guid.TryParse(reply[0], out _));
            var ini = new ObromexIniParser(Service.IniPath);
            Assert.Equal("CORP", ini.GetObromexIniSetting("frank", "DOMAIN"));
            Assert.Equal(reply[0], ini.GetObromexIniSetting("frank", "MACHINEUSERID"));
            // An unknown client is refused.
            Assert.StartsWith("Error,", Service.Send(string.Format("NewUserRequest,{0},wrong,CORP,gina,gina@example.com,pw", secret[0]))[0]);
        }

        [Fact]
        public void LoginRequestStartsAnAttemptAndSyncsAStaleDevice()
        {
            Activate("hank", "Hank-pw1");
            string[] reply = Service.Send("LoginRequest")[0].Split(',');

            Assert.Equal(3, reply.Length);
            Assert.True(Guid.TryParse(reply[0], out _));
            // The activation reported system details two days old, so the request synced them.
            string clientId = Service.Send("GetSecretDetails")[0].Split(',')[0];
            var attempt = JObject.Parse(Call("GET", "oidc/authorization?client_id=" + clientId + "&response_type=code&scope=openid&state=s&redirect_uri=r"));
            Assert.True(DateTime.UtcNow - attempt.Value<DateTime>("lastSyncedAt").ToUniversalTime() < TimeSpan.FromMinutes(5));
        }

        [Fact]
        public void LoginConfirmGivesThePasswordOnceApproved()
        {
            Activate("ivy", "Ivy-pw1");
            string[] attempt = Service.Send("LoginRequest")[0].Split(',');
            string confirm = "LoginConfirm," + attempt[1] + ",";
            Assert.Equal(new[] { "Pending,No Content." }, Service.Send(confirm + attempt[2]));
            // An empty field gets one error line; the next request still gets its own reply.
            Assert.Equal(new[] { "Error,Invalid secret", "ObroMex Authorization Status" }, Service.Send("LoginConfirm,," + attempt[2], "Status"));

            string stored = File.ReadAllText(Service.IniPath);
            // The phone approves with its public key; the key's content is not read here, since the
            // licensed component that would encrypt with it refuses.
            Call("POST", "loginAttempts/" + attempt[0] + "/approve",
                "{\"username\":\"ivy\",\"publicKey\":\"" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\",\"publicKeyType\":\"RSA\"}");
            Assert.Equal(new[] { "Error,Failed Verification.", "User\tCORP\tivy\tIvy-pw1\t0\tend" },
                Service.Send(confirm + "another-state", confirm + attempt[2]));

            // Without its key segment the offline login is stored not at all, rather than in part.
            Assert.Equal(stored, File.ReadAllText(Service.IniPath));
        }
    }
}
