/*
 * Runs a named-pipe command server. It accepts one client at a time, reads comma-separated request
 * lines and sends back one reply line for each. Start runs Listen on a PipeWorker, and Listen
 * keeps calling WaitForConnection until _shouldKeepRunning is cleared; each connection is served
 * until the client closes it. Most handlers load settings from CustomTWCPInstaller and call a
 * remote server over blocking HTTP. The login-confirm handlers store per-user key material in an
 * INI file, which the offline confirm handler reads back and rewrites. m_parser, PublicKeyHeaders
 * and userPublicKey are instance fields that these handlers overwrite.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using VelvaBex.Data;
using System.Text;
using Newtonsoft.Json;
using System.Diagnostics;
using BriroRio.SystemInfo;
using VelvaBex.Util;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.Security.Claims;
using System.IO.Compression;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Principal;

namespace VelvaBex.Pipes
{
    /// <summary>
    /// TRead and TWrite play no part in the server's own reads and writes, which are plain text
    /// lines; they are only passed on to the PipeClient that Stop creates.
    /// </summary>
    public class Server<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        /// <summary>
        /// Used for every pipe instance that WaitForConnection creates, and by the client that Stop
        /// opens on "." (the local machine).
        /// </summary>
        private readonly string _pipeName;
        /// <summary>
        /// Passed to PipeServerFactory.CreatePipe each time a new instance is created, so every
        /// connection gets the same access rules.
        /// </summary>
        private readonly PipeSecurity _pipeSecurity;

        /// <summary>
        /// Raised by OnError for exceptions that the PipeWorker reports; with no subscribers those
        /// exceptions are only logged.
        /// </summary>
        public event PipeExceptionEventHandler Error;

        private ILog log = null;
        /// <summary>
        /// Volatile because Stop clears it on another thread while Listen reads it. Listen checks
        /// it only between connections, so clearing it alone does not end a wait that is already
        /// pending.
        /// </summary>
        private volatile bool _shouldKeepRunning;
        /// <summary>
        /// Each of NewUserRequest, OfflineLoginConfirm and LoginConfirm replaces this with a fresh
        /// parser over the INI file. Listen awaits each request before reading the next one, so
        /// these handlers do not overlap within one running loop.
        /// </summary>
        private ObromexIniParser m_parser;
        /// <summary>
        /// Sent both in the authorization request of ProcessLoginRequest and in the token request
        /// of ProcessLoginConfirm. Under OAuth the two values must be identical.
        /// </summary>
        private string redirectUri = "https://windows.cp.example";
        /// <summary>
        /// Set only by ProcessLoginConfirm for RSA or EC keys. When a claim has neither type, this
        /// field and userPublicKey keep whatever an earlier request set, and are empty before the
        /// first one.
        /// </summary>
        private string PublicKeyHeaders = string.Empty;
        private string userPublicKey = string.Empty;

        /// <summary>
        /// Creates the INI directory, an empty INI file and the log directory if they are missing,
        /// so later ObromexIniParser constructions always find a file. Existing files are left
        /// unchanged.
        /// </summary>
        public Server(string pipeName, PipeSecurity pipeSecurity)
        {
            _pipeName = pipeName;
            _pipeSecurity = pipeSecurity;
            log = LogManager.GetLogger("ObroMexComms");
            if (!Directory.Exists(@"C:\\tini\\"))
            {
                Directory.CreateDirectory(@"C:\\tini\\");
            }
            if (!File.Exists(@"C:\\tini\\obromex.ini")) 
            {
                // File.Create returns an open stream; closing it at once releases the handle so
                // the parser can open the file later.
                File.Create(@"C:\\tini\\obromex.ini").Close();
            }
            if (!Directory.Exists(@"C:\\Logs\\"))
            {
                Directory.CreateDirectory(@"C:\\Logs\\");
            }
        }

        /// <summary>
        /// The flag is set before the worker starts so that the first check in Listen lets the loop
        /// run. Exceptions the worker reports are routed to OnError.
        /// </summary>
        public void Start()
        {
            _shouldKeepRunning = true;

            PipeWorker worker = new PipeWorker();
            worker.Error += OnError;
            worker.DoWork(Listen);
        }

        /// <summary>
        /// Clearing the flag alone would leave Listen blocked in WaitForConnectionAsync. A
        /// throwaway local client therefore connects and then disconnects, so the pending wait
        /// completes, the read loop sees end of stream, and Listen finds the flag false.
        /// </summary>
        public void Stop()
        {
            _shouldKeepRunning = false;

            PipeClient<TRead, TWrite> client =
                new PipeClient<TRead, TWrite>(_pipeName, ".");

            client.Start();

            // The two-second limits bound how long Stop waits for the connect and the disconnect.
            client.WaitForConnection(TimeSpan.FromSeconds(2));
            client.Stop();
            client.WaitForDisconnection(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Each pass builds one new pipe instance and serves it fully before the next pass. A
        /// second client therefore waits until the first one disconnects. WaitForConnection catches
        /// its own exceptions and returns true, so a failed connection does not stop the loop.
        /// </summary>
        private async void Listen()
        {
            while (_shouldKeepRunning)
            {
                await WaitForConnection(_pipeName, _pipeSecurity);
            }
        }

        private async Task<bool> WaitForConnection(string pipeName, PipeSecurity pipeSecurity)
        {
            try
            {
                // Disposing the pipe after the client disconnects, or on an exception, frees it
                // before the next pass creates a new instance under the same name.
                using (var dataPipe = PipeServerFactory.CreatePipe(pipeName, pipeSecurity))
                {
                    await dataPipe.WaitForConnectionAsync();

                    // Neither the reader nor the writer is disposed on its own; the pipe's using
                    // block closes the stream under both. The writer does not flush automatically,
                    // so every handler calls Flush after writing its reply.
                    var sr = new StreamReader(dataPipe);
                    var sw = new StreamWriter(dataPipe);

                    string data;
                    // ReadLineAsync returns null only when the client has closed its end, which
                    // ends the loop. Blank or whitespace lines are skipped and get no reply; every
                    // other line gets exactly one reply from ProcessRequest.
                    do
                    {
                        data = await sr.ReadLineAsync();
                        if (!String.IsNullOrWhiteSpace(data))
                        {
                            await ProcessRequest(sw, data);
                        }
                    }
                    while (data != null);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the pipe or from a handler ends this connection with no
                // further reply. The method still returns true.
                log.Error("Named pipe is broken or disconnected: {0}", ex);
            }

            return true;
        }

        /// <summary>
        /// Reads the whole file in one call. The length is cast to int, so the read count is only
        /// valid for files under 2 GB.
        /// </summary>
        public byte[] FileToByteArray(string fileName)
        {
            byte[] buff = null;
            using (FileStream fs = File.OpenRead(fileName))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    buff = br.ReadBytes((int)fs.Length);
                }
            }
            return buff;
        }
        /// <summary>
        /// The first comma field picks the handler, and the later fields are positional arguments;
        /// because of the split, no argument can contain a comma. Matching is case-sensitive. Only
        /// LoginConfirm and OfflineLoginConfirm check the field count. For the other commands, a
        /// line with too few fields throws IndexOutOfRangeException, which escapes to
        /// WaitForConnection and ends the connection. For example, "LoginConfirm,abc,def" gives
        /// three parts and calls ProcessLoginConfirm with "abc" and "def".
        /// </summary>
        private async Task ProcessRequest(StreamWriter pipe, string request)
        {
            if (!String.IsNullOrEmpty(request))
            {
                var parts = request.Split(",".ToCharArray());
                if ((parts != null) && (parts.Length > 0))
                {
                    if (parts[0] == "LoginActivateRequest")
                    {
                        await ProcessLoginActivateRequest(pipe, parts[1], parts[2], parts[3], parts[4], parts[5]);
                        return;
                    }
                    else if (parts[0] == "NewUserRequest")
                    {
                        await ProcessNewUserRequest(pipe, parts[1], parts[2], parts[3], parts[4], parts[5], parts[6]);
                        return;
                    }
                    else if (parts[0] == "LoginRequest")
                    {
                        await ProcessLoginRequest(pipe);
                        return;
                    }
                    else if (parts[0] == "GetSecretDetails")
                    {
                        await GetSecretDetails(pipe);
                        return;
                    }
                    else if (parts[0] == "OfflineLoginRequest")
                    {
                        await ProcessOfflineLoginRequest(pipe, parts[1], parts[2]);
                        return;
                    }
                    else if (parts[0] == "LoginConfirm" && parts.Length > 2)
                    {
                        await ProcessLoginConfirm(pipe, parts[1], parts[2]);
                        return;
                    }
                    else if (parts[0] == "OfflineLoginConfirm" && parts.Length > 3)
                    {
                        await ProcessOfflineLoginConfirm(pipe, parts[1], parts[2], parts[3]);
                        return;
                    }
                    else if (parts[0] == "Status")
                    {
                        await pipe.WriteLineAsync("ObroMex Authorization Status");
                        pipe.Flush();
                        return;
                    }
                    else if (parts[0] == "TWRegistrationStatus")
                    {

                        await CheckTWRegistrationStatus(pipe);
                        return;
                    }
                }
            }
            // Reached for an unknown command name, and for LoginConfirm or OfflineLoginConfirm
            // lines that have too few fields.
            pipe.WriteLine("Error,Unrecognized Command");
            pipe.Flush();
        }
        /// <summary>
        /// The settings are loaded outside the try block, so a failure there escapes to
        /// WaitForConnection instead of producing an Error reply. The reply is the status value's
        /// ToString text.
        /// </summary>
        private async Task CheckTWRegistrationStatus(StreamWriter pipe)
        {
            var cpInst = new CustomTWCPInstaller();
            var cpSettings = cpInst.GetObroMexSettings();
            try
            {
                await pipe.WriteLineAsync(cpSettings.TWRegistrationStatus.ToString());
                await pipe.FlushAsync();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                pipe.WriteLine("Error,CheckTWRegistrationStatus Request - Process failed.");
                pipe.Flush();
            }
        }
        /// <summary>
        /// Replies with "clientId,secret,state", where state is newly generated for each call. A
        /// failure writes the same error text as the registration-status check.
        /// </summary>
        private async Task GetSecretDetails(StreamWriter pipe)
        {
            var cpInst = new CustomTWCPInstaller();
            var cpSettings = cpInst.GetObroMexSettings();
            try
            {
                // Format "N" produces 32 hex digits with no hyphens, so the value never contains
                // the comma separator used in replies.
                var state = Guid.NewGuid().ToString("N");
                await pipe.WriteLineAsync(string.Format("{0},{1},{2}", cpSettings.TWClientID.ToString(), cpSettings.TWSecret.ToString(), state));
                await pipe.FlushAsync();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                pipe.WriteLine("Error,CheckTWRegistrationStatus Request - Process failed.");
                pipe.Flush();
            }
        }
        /// <summary>
        /// Activates this endpoint with the remote server by posting the activation code, system
        /// details and the user's credential. On success it returns the new client credentials to
        /// the pipe. The client id and secret are passed through ToProtectedString before they are
        /// written out.
        /// </summary>
        private async Task ProcessLoginActivateRequest(StreamWriter pipe, string domain, string usertype, string email, string password, string code)
        {
            var cpInst = new CustomTWCPInstaller();
            var cpSettings = cpInst.GetObroMexSettings();
            var svrUrl = cpSettings.TWServerUrl + "/endpoint-api/v1/pendingEndpoint/activate";
            try
            {
                var state = Guid.NewGuid().ToString("N");
                string content;
                // Unless usertype is "ENTRA ID USER" in any letter case, the usertype field itself
                // becomes the username. For example, usertype "localuser" with email "a@b" sends
                // username "localuser".
                if(usertype.ToUpper()!= "ENTRA ID USER")
                {
                    email = usertype;
                }
                // Get System Info
                var sysInfo = SystemInfoBuilder.Build(cpSettings.TWVersion);

                // The password appears in the JSON only as the output of ToProtectedString.
                content = JsonConvert.SerializeObject(new ActivationRequest()
                {
                    activationCode = code,
                    system = new ActivationRequest.System
                    {
                        agentVersion = sysInfo.agentVersion,
                        machineName = sysInfo.machineName,
                        model = sysInfo.model,
                        os = sysInfo.os,
                        osName = sysInfo.osName,
                        osVersion = sysInfo.osVersion,
                        serialNumber = sysInfo.serialNumber,
                        vendor = sysInfo.vendor
                    },
                    user = new ActivationRequest.User
                    {
                        msft = new ActivationRequest.Msft
                        {
                            domainName = domain,
                            username = email,
                            encryptedCredential = cpInst.ToProtectedString(password)
                        }
                    }
                });
                // A blocking call with a 30-second timeout. HttpWebRequest throws WebException for
                // error statuses, and that lands in the catch below.
                var result = PostUrl(svrUrl, content, 30000);
                log.Debug("rec info to: " + (String.IsNullOrEmpty(result) ? "empty" : "response received"));
                // The case-sensitive "error" substring test forwards the raw server text
                // unchanged. An empty result writes an empty line.
                if (String.IsNullOrEmpty(result) || result.Contains("error"))
                {
                    await pipe.WriteLineAsync(result);
                    await pipe.FlushAsync();
                    return;
                }
                ActivationResponse resp = JsonConvert.DeserializeObject<ActivationResponse>(result);
                // A reply without a clientId is treated as a failure, even if it parsed as JSON.
                if (resp == null || String.IsNullOrEmpty(resp.clientId))
                {
                    log.Error("Invalid End point type:" + resp?.clientId);
                    await pipe.WriteLineAsync("Error,Invalid Endpoint type: " + resp?.clientId);
                    await pipe.FlushAsync();
                    return;
                }
                // The reply fields are protected clientId, protected clientSecret, machineId,
                // machineUserId and state. The state is generated locally and never sent to the
                // server.
                await pipe.WriteLineAsync(string.Format("{0},{1},{2},{3},{4}", cpInst.ToProtectedString(resp.clientId), cpInst.ToProtectedString(resp.clientSecret), resp.machineId, resp.machineUserId, state));
                await pipe.FlushAsync();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                // The format argument places ex.Message after the word "failed".
                pipe.WriteLine("Error,Activate Request - Process failed {0}", ex.Message);
                pipe.Flush();
            }
        }

        /// <summary>
        /// Registers an additional user for this endpoint, authenticating with the client id and
        /// secret taken from the request line. On success it records the user's DOMAIN and
        /// MACHINEUSERID in the INI file.
        /// </summary>
        private async Task ProcessNewUserRequest(StreamWriter pipe, string clientid, string secret, string domain, string usertype, string email,string password)
        {
            var cpInst = new CustomTWCPInstaller();
            var cpSettings = cpInst.GetObroMexSettings();
            var svrUrl = cpSettings.TWServerUrl + "/endpoint-api/v1/endpoint/users";
            try
            {
                var state = Guid.NewGuid().ToString("N");
                // emailAddress is copied before the swap below, so the request always carries the
                // email field as given, while username may become the usertype value.
                string emailAddress = email;
                if (usertype.ToUpper() != "ENTRA ID USER")
                {
                    email = usertype;
                }
                var content = JsonConvert.SerializeObject(new RegisterNewUserRequest()
                {
                    emailAddress=emailAddress,
                    msft = new RegisterNewUserRequest.Msft
                    {
                        domainName = domain,
                        username= email,
                        encryptedCredential = cpInst.ToProtectedString(password)
                    },

            });

                var result = PostUrlWithHeader(svrUrl, content, clientid, secret, 30000);
                log.Debug("rec : " + result);
                if (String.IsNullOrEmpty(result) || result.Contains("error"))
                {
                    await pipe.WriteLineAsync(result);
                    await pipe.FlushAsync();
                    return;
                }
                RegisterNewUserResponse resp = JsonConvert.DeserializeObject<RegisterNewUserResponse>(result);
                if (resp == null || String.IsNullOrEmpty(resp.machineUserId))
                {
                    log.Error("Invalid End point type:" + resp?.machineUserId);
                    await pipe.WriteLineAsync("Error,Invalid Endpoint type: " + resp?.machineUserId);
                    await pipe.FlushAsync();
                    return;
                }
                // The INI section is keyed by the possibly replaced username, the same value sent
                // as msft.username.
                m_parser = new ObromexIniParser(@"C:\\tini\\obromex.ini");
                if (m_parser != null)
                {
                    try
                    {
                        m_parser.AddObromexIniSetting(email, "DOMAIN", domain);
                        m_parser.AddObromexIniSetting(email, "MACHINEUSERID", resp.machineUserId);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Exception : " + ex.Message);
                    }
                    // Saving sits outside the inner try, so it still runs if adding a setting
                    // threw. A failure while saving reaches the outer catch and produces an Error
                    // reply.
                    m_parser.SaveObromexIniSetting();
                }
                await pipe.WriteLineAsync(string.Format("{0},{1}", resp.machineUserId, state));
                await pipe.FlushAsync();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                pipe.WriteLine("Error,Activate Request - Process failed {0}", ex.Message);
                pipe.Flush();
            }
        }
        /// <summary>
        /// Sends this machine's system details to the sync endpoint by PUT, using the stored client
        /// credentials. The response is discarded. Settings are loaded before the try block, so a
        /// failure there propagates to the calling handler's catch.
        /// </summary>
        private void RequestSyncAttemptWithoutPipe()
        {
            { 
                var cpInst = new CustomTWCPInstaller();
                var cpSettings = cpInst.GetObroMexSettings();
                var svrUrl = cpSettings.TWServerUrl + "/endpoint-api/v1/endpoint/sync";
                try
                {
                    // Get System Info 
                    var sysInfo = SystemInfoBuilder.Build(cpSettings.TWVersion);
                    var content = JsonConvert.SerializeObject(new UsersyncRequest()
                    {

                        system = new UsersyncRequest.System
                        {
                            agentVersion = sysInfo.agentVersion,
                            machineName = sysInfo.machineName,
                            model = sysInfo.model,
                            os = sysInfo.os,
                            osName = sysInfo.osName,
                            osVersion = sysInfo.osVersion,
                            serialNumber = sysInfo.serialNumber,
                            vendor = sysInfo.vendor
                        }


                    });
                    PutUrlWithHeader(svrUrl, content, cpSettings.TWClientID, cpSettings.TWSecret, 30000);
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }
            }
        }
        /// <summary>
        /// Makes no network call. The object is serialized and immediately deserialized, and the
        /// round trip returns the same values. For example, "OfflineLoginRequest,user1,123456"
        /// replies "user1,123456".
        /// </summary>
        private async Task ProcessOfflineLoginRequest(StreamWriter pipe, string userName, string code)
        {
            bool enableTapToLogin = false;
            if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(code))
            {
                pipe.WriteLine("Error,Invalid userName Or Code");
                pipe.Flush();
                return;
            }
            try
            {
                var content = JsonConvert.SerializeObject(new LoginOfflineRequestResponse()
                {
                    applicationName = "TWCP",
                    applicationType = "OIDC - Windows Credential Provider",
                    enableTapToLogin = enableTapToLogin,
                    currentuser = userName,
                    code = code
                });
                var offlineResponse = JsonConvert.DeserializeObject<LoginOfflineRequestResponse>(content);
                await pipe.WriteLineAsync(string.Format("{0},{1}", offlineResponse.currentuser,offlineResponse.code));
                await pipe.FlushAsync();
                return;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                pipe.WriteLine("Error,Process failed.");
                pipe.Flush();
            }
        }

        /// <summary>
        /// Starts an online login. It requests a login attempt from the server's authorization
        /// endpoint and replies "uuid,secret,state". The server does not keep the state; the client
        /// must send it back in LoginConfirm, where it is compared with the state the server
        /// returns.
        /// </summary>
        private async Task ProcessLoginRequest(StreamWriter pipe)
        {
            var cpInst = new CustomTWCPInstaller();
            var cpSettings = cpInst.GetObroMexSettings();

            var apiPath = "/endpoint-api/v1/oidc/authorization";
            try
            {
                var state = Guid.NewGuid().ToString("N");
                // The state is 32 hex digits, so it needs no escaping inside the query string.
                var authRequest = string.Format("{0}{1}?client_id={2}&response_type=code&scope=openid&state={3}&redirect_uri={4}", cpSettings.TWServerUrl, apiPath, cpSettings.TWClientID, state, redirectUri);
                var response = GetUrl(authRequest, 20000);
                log.Debug("recieved auth " + (String.IsNullOrEmpty(response) ? "empty" : "response received"));
                var loginResponse = JsonConvert.DeserializeObject<LoginRequestResponse>(response);
                if (loginResponse == null || String.IsNullOrEmpty(loginResponse.loginAttemptUuid))
                {
                    log.Error("Invalid End point type:" + loginResponse?.loginAttemptUuid);
                    await pipe.WriteLineAsync("Error,Invalid Endpoint type: " + loginResponse?.loginAttemptUuid);
                    await pipe.FlushAsync();
                    return;
                }
                if (loginResponse == null || String.IsNullOrEmpty(loginResponse.loginAttemptSecret))
                {
                    log.Error("Invalid End point type:" + loginResponse?.loginAttemptSecret);
                    await pipe.WriteLineAsync("Error,Invalid Endpoint type: " + loginResponse?.loginAttemptSecret);
                    await pipe.FlushAsync();
                    return;
                }
                // Both sides of the comparison are local times, and the timestamp is parsed with
                // the current culture. For example, a last sync 30 hours ago is earlier than now
                // minus one day, so a sync is sent.
                if (loginResponse != null && loginResponse.lastSyncedAt != null)
                {
                    if (System.DateTime.Now.AddDays(-1) > Convert.ToDateTime(loginResponse.lastSyncedAt))
                    {
                        // The sync call blocks with a 30-second timeout before the reply is
                        // written, so it can delay the login reply.
                        RequestSyncAttemptWithoutPipe();
                    }
                }
                await pipe.WriteLineAsync(string.Format("{0},{1},{2}", loginResponse.loginAttemptUuid,loginResponse.loginAttemptSecret,state));
                await pipe.FlushAsync();
                return;
            }
            catch (Exception ex)
            {                
                log.Error(ex.Message);
                pipe.WriteLine("Error,Process failed.");
                pipe.Flush();
            }
        }
        /// <summary>
        /// Completes a login without contacting the server. It decrypts the stored password using a
        /// key segment built from the typed code. It then re-encrypts that password under a new AES
        /// key and IV and re-wraps the new segment with the stored public key, so every successful
        /// offline login replaces the stored key material.
        /// </summary>
        private async Task ProcessOfflineLoginConfirm(StreamWriter pipe, string userDomain, string userName, string code)
        {
            bool enableTapToLogin=false;
            string encryptedSegment = string.Empty;
            string initializationVector = string.Empty;
            string encryptedProtectedPassword = string.Empty;
            string publicKey = string.Empty;
            string publicKeyType = string.Empty;
            string ScrambledAesKey = string.Empty;
            string pDomain = string.Empty;
            if (String.IsNullOrEmpty(userDomain) || String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(code))
            {
                pipe.WriteLine("Error,Invalid params");
                pipe.Flush();
                return;
            }
            try
            {
                m_parser = new ObromexIniParser(@"C:\\tini\\obromex.ini");
                if (m_parser != null)
                {
                    encryptedSegment = m_parser.GetObromexIniSetting(userName, "ENCRYPTEDSEGMENT");
                    initializationVector = m_parser.GetObromexIniSetting(userName, "INITIALIZATIONVECTOR");
                    encryptedProtectedPassword = m_parser.GetObromexIniSetting(userName, "ENCRYPTEDPROTECTEDPASSWORD");
                    publicKey = m_parser.GetObromexIniSetting(userName, "PUBLICKEY");
                    publicKeyType = m_parser.GetObromexIniSetting(userName, "PUBLICKEYTYPE");
                    ScrambledAesKey = m_parser.GetObromexIniSetting(userName, "SCRAMBLEDAESKEY");
                    pDomain = m_parser.GetObromexIniSetting(userName, "DOMAIN");
                }

                byte[] inputKeySeg = ObroMexCryptoLib.InputedKeySeg(code);
                // Each stored hex string is turned into bytes first. The scrambled key, the
                // segment built from the code, the IV and the ciphertext together yield the
                // password text.
                string password_txt = ObroMexCryptoLib.DecryptPassword(ObroMexCryptoLib.StringHexToByteArray(ScrambledAesKey), inputKeySeg, ObroMexCryptoLib.StringHexToByteArray(initializationVector), ObroMexCryptoLib.StringHexToByteArray(encryptedProtectedPassword));
                var publicKeyHeaders = string.Empty;
                // An EC key is used as stored; any other type is wrapped in PEM header and footer
                // lines with CRLF. In ProcessLoginConfirm, only "RSA" is wrapped this way.
                if (publicKeyType == "EC")
                {
                    publicKeyHeaders = publicKey;
                }
                else
                {
                    publicKeyHeaders = "-----BEGIN PUBLIC KEY-----\r\n" + publicKey + "\r\n-----END PUBLIC KEY-----\r\n";
                }
                m_parser = new ObromexIniParser(@"C:\\tini\\obromex.ini");
                // Re-encryption happens only when a non-empty password was recovered. An exception
                // inside is only logged, and the reply below still carries the recovered password.
                if (m_parser != null && password_txt.Length > 0)
                {
                    using (Aes myAes = ObroMexCryptoLib.CreateMyAes())
                    {
                        try
                        {
                            string machineUserId = m_parser.GetObromexIniSetting(userName, "MACHINEUSERID");
                            if (machineUserId != null)
                            {
                                m_parser.AddObromexIniSetting(userName, "MACHINEUSERID", machineUserId);
                            }


                            // SaveObromexIniSetting is the final step, so an exception at any
                            // earlier point in this block skips the save.
                            m_parser.AddObromexIniSetting(userName, "INITIALIZATIONVECTOR", ObroMexCryptoLib.ByteArrayToStringHex(myAes.IV));
                            byte[] encryptedProtectedPassword_Aes = ObroMexCryptoLib.EncryptProtectedPasswordToBytes_Aes(password_txt, myAes.Key, myAes.IV);
                            m_parser.AddObromexIniSetting(userName, "ENCRYPTEDPROTECTEDPASSWORD", ObroMexCryptoLib.ByteArrayToStringHex(encryptedProtectedPassword_Aes));
                            byte[] ScrambledAesKey_Aes = ObroMexCryptoLib.ScrambleAeskey(myAes);
                            m_parser.AddObromexIniSetting(userName, "SCRAMBLEDAESKEY", ObroMexCryptoLib.ByteArrayToStringHex(ScrambledAesKey_Aes));
                            string segToEncrypt = ObroMexCryptoLib.KeySegToEncrypt(myAes);
                            encryptedSegment = ObroMexCryptoLib.EncryptKeySeg(publicKey, segToEncrypt, publicKeyType, publicKeyHeaders, log);
                            m_parser.AddObromexIniSetting(userName, "ENCRYPTEDSEGMENT", encryptedSegment);
                            m_parser.SaveObromexIniSetting();
                        }
                        catch (Exception ex)
                        {
                            log.Error("Exception : " + ex.Message);
                        }
                    }

                }
                // A stored DOMAIN takes precedence over the domain the client sent.
                if (!string.IsNullOrEmpty(pDomain))
                {
                    userDomain = pDomain;
                }
                // For example, the reply is "User\tDOM\tuser1\t<password>\t0\tend"; the last field
                // is always 0 because enableTapToLogin is false.
                await pipe.WriteLineAsync(string.Format("User\t{0}\t{1}\t{2}\t{3}\tend", userDomain, userName, password_txt, enableTapToLogin ? "1" : "0"));
                await pipe.FlushAsync();
                return;
            }
            catch (Exception ex)
            {
                // Errors here use the tab-separated "Error\t...\tend" form instead of the comma
                // form used by the other handlers.
                log.Error(string.Format("Error\t{0}\tend", ex.Message));
                await pipe.WriteLineAsync(string.Format("Error\t{0}\tend", "Error, Confirm failed."));
                await pipe.FlushAsync();
            }
        }
        /// <summary>
        /// The client polls this method with the loginAttemptSecret and state from
        /// ProcessLoginRequest. Once the attempt is approved, it exchanges the authorization code
        /// for tokens and validates the id_token against the server's OpenID configuration. It then
        /// reads the user claims, optionally stores offline key material, and replies with a
        /// tab-separated User line.
        /// </summary>
        private async Task ProcessLoginConfirm(StreamWriter pipe, string loginAttemptSecret, string state )
        {
            var cpInst = new CustomTWCPInstaller();
            var cpSettings = cpInst.GetObroMexSettings();
            var apiPath = "/endpoint-api/v1/loginAttempts/";
            if (String.IsNullOrEmpty(loginAttemptSecret))
            {
                pipe.WriteLine("Error,Invalid secret");
                pipe.Flush();
                return;
            }
            if (String.IsNullOrEmpty(state))
            {
                pipe.WriteLine("Error,Invalid state");
                pipe.Flush();
                return;
            }
            try
            {
                var authRequest = string.Format("{0}{1}{2}", cpSettings.TWServerUrl, apiPath, loginAttemptSecret);
                var resp = GetUrl(authRequest, 3000);
                if (String.IsNullOrEmpty(resp))
                {
                    // Blocks the thread for one second before replying Pending, which spaces out
                    // the client's polling.
                    Thread.Sleep(1000);
                    await pipe.WriteLineAsync("Pending,No Content.");
                    await pipe.FlushAsync();
                    return;
                }
                LoginConfirmResponse auth = JsonConvert.DeserializeObject<LoginConfirmResponse>(resp);
                // The state must equal the one issued by ProcessLoginRequest. A response without a
                // verification object throws here and ends in "Error,Confirm failed."
                if (state != auth.state || !auth.verification.approved)
                {
                    await pipe.WriteLineAsync("Error,Failed Verification.");
                    await pipe.FlushAsync();
                    return;
                }

                OIDCRequest req = new OIDCRequest();
                req.client_id = cpSettings.TWClientID;
                req.client_secret = cpSettings.TWSecret;
                req.code = auth.authorizationCode;
                req.grant_type = "token";
                req.redirect_uri = redirectUri;
                req.state = state;

                string svrUrl = cpSettings.TWServerUrl + "/endpoint-api/v1/oidc/token";
                var content = JsonConvert.SerializeObject(req);

                var received = PostUrl(svrUrl, content, 30000);
                log.Debug("Recieved: " + (String.IsNullOrEmpty(received) ? "empty" : "response received"));
                // This check is a case-sensitive prefix test for "Error", unlike the substring
                // test for "error" in the activation handlers.
                if (String.IsNullOrEmpty(received) || received.StartsWith("Error"))
                {
                    await pipe.WriteLineAsync(received);
                    await pipe.FlushAsync();
                    return;
                }
                OIDCTokenResponse infoResp = JsonConvert.DeserializeObject<OIDCTokenResponse>(received);

                // A new manager is created on every call, so the discovery document and its
                // signing keys are fetched for each confirm.
                var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    cpSettings.TWServerUrl + "/endpoint-api/v1/.well-known/openid-configuration",
                    new OpenIdConnectConfigurationRetriever());

                var oidcWellKnownEndpoints = await configurationManager.GetConfigurationAsync(CancellationToken.None);

                var validationParameters = new TokenValidationParameters
                {
                    ValidIssuer = cpSettings.TWServerUrl,
                    ValidAudiences = new[] { cpSettings.TWClientID },
                    IssuerSigningKeys = oidcWellKnownEndpoints.SigningKeys,
                    ClockSkew = (DateTime.UtcNow - DateTime.Now).Duration()
                };
                SecurityToken validatedToken;
                var handler = new JwtSecurityTokenHandler();
                // Throws if the id_token is not a well-formed JWT, before any signature check is
                // made.
                handler.ReadJwtToken(infoResp.id_token);
                // ValidateToken throws when the signature, issuer, audience or lifetime fails
                // validation; the catch then replies "Error,Confirm failed."
                var principal = handler.ValidateToken(infoResp.id_token, validationParameters, out validatedToken);

                // With the handler's default inbound claim mapping, a "sub" claim in the token
                // appears under this claim type.
                var user = principal.Claims.FirstOrDefault(cl => cl.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
                var username = principal.Claims.FirstOrDefault(cl => cl.Type == "http://obromex.com/claims/windows/cp/username");
                var enc_cred = principal.Claims.FirstOrDefault(cl => cl.Type == "http://obromex.com/claims/windows/cp/encrypted_credential");
                var offlineclaim = principal.Claims.FirstOrDefault(cl => cl.Type == "http://obromex.com/claims/windows/cp/offline");
                var domainclaim = principal.Claims.FirstOrDefault(cl => cl.Type == "http://obromex.com/claims/windows/cp/domain");
                // The domain and offline claims are optional; the user, username and encrypted
                // credential claims are required.
                if (user != null && username != null && enc_cred != null)
                {
                    string userLogin = username.Value;
                    string enc_cred_val = enc_cred.Value;
                    // Normalize the domain claim: Azure AD / Entra ID variants map to "AzureAD".
                    string domainClaimValue = domainclaim != null ? domainclaim.Value : string.Empty;
                    if (string.Equals(domainClaimValue, "AzureAD", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(domainClaimValue, "Azure AD", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(domainClaimValue, "EntraID", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(domainClaimValue, "Entra ID", StringComparison.OrdinalIgnoreCase))
                    {
                        domainClaimValue = "AzureAD";
                    }
                    else if (string.IsNullOrWhiteSpace(domainClaimValue) || string.Equals(domainClaimValue, "local", StringComparison.OrdinalIgnoreCase))
                    {
                        // Fallback to local computer name if no usable domain / AzureAD indicator is present.
                        domainClaimValue = Environment.MachineName;
                    }
                    var domainUserPart = domainClaimValue;
                    if (offlineclaim != null)
                    {
                        // Claim.ToString returns "type: value", so everything before the first
                        // brace is cut off to leave the JSON payload.
                        string offlinevalue = ParseStringwithBracket(offlineclaim.ToString());
                        windowsLoginOffline loginResponse =
                        JsonConvert.DeserializeObject<windowsLoginOffline>(offlinevalue);
                        var publicKey = loginResponse.publicKey;
                        var publicKeyType = loginResponse.publicKeyType;
                        // If the alias claim is missing, reading Value throws, and the whole
                        // request ends with "Error,Confirm failed."
                        var aliasUser = principal.Claims.FirstOrDefault(cl => cl.Type == "http://obromex.com/claims/windows/cp/alias_user").Value;
                        var publicKeyval = ParseStringwithBracket(publicKey);
                        if (publicKeyType == "RSA")
                        {
                            userPublicKey = publicKeyval;
                            PublicKeyHeaders = "-----BEGIN PUBLIC KEY-----\r\n" + userPublicKey + "\r\n-----END PUBLIC KEY-----\r\n";
                        }
                        if (publicKeyType == "EC")
                        {
                            userPublicKey = publicKeyval;
                            PublicKeyHeaders = userPublicKey;
                        }
                        string encryptedSegment = string.Empty;
                        m_parser = new ObromexIniParser(@"C:\\tini\\obromex.ini");
                        if (m_parser != null)
                        {
                            using (Aes myAes = ObroMexCryptoLib.CreateMyAes())
                            {
                                try
                                {
                                    string machineUserId = m_parser.GetObromexIniSetting(userLogin, "MACHINEUSERID");
                                    if (machineUserId != null)
                                    {
                                        m_parser.AddObromexIniSetting(userLogin, "MACHINEUSERID", machineUserId);
                                    }
                                    // The normalized domain is stored here, and
                                    // ProcessOfflineLoginConfirm later uses it in place of the
                                    // domain the client sends.
                                    m_parser.AddObromexIniSetting(userLogin, "DOMAIN", domainUserPart);
                                    m_parser.AddObromexIniSetting(userLogin, "PUBLICKEY", userPublicKey);

                                    m_parser.AddObromexIniSetting(userLogin, "INITIALIZATIONVECTOR", ObroMexCryptoLib.ByteArrayToStringHex(myAes.IV));
                                    m_parser.AddObromexIniSetting(userLogin, "PUBLICKEYTYPE", publicKeyType);
                                    // The same unprotected credential also goes into the reply
                                    // below.
                                    byte[] encryptedProtectedPassword_Aes = ObroMexCryptoLib.EncryptProtectedPasswordToBytes_Aes(cpInst.ToUnprotectedString(enc_cred_val), myAes.Key, myAes.IV);
                                    m_parser.AddObromexIniSetting(userLogin, "ENCRYPTEDPROTECTEDPASSWORD", ObroMexCryptoLib.ByteArrayToStringHex(encryptedProtectedPassword_Aes));
                                    byte[] ScrambledAesKey_Aes = ObroMexCryptoLib.ScrambleAeskey(myAes);
                                    m_parser.AddObromexIniSetting(userLogin, "SCRAMBLEDAESKEY", ObroMexCryptoLib.ByteArrayToStringHex(ScrambledAesKey_Aes));
                                    string segToEncrypt = ObroMexCryptoLib.KeySegToEncrypt(myAes);
                                    encryptedSegment = ObroMexCryptoLib.EncryptKeySeg(userPublicKey, segToEncrypt, publicKeyType, PublicKeyHeaders, log);
                                    m_parser.AddObromexIniSetting(userLogin, "ENCRYPTEDSEGMENT", encryptedSegment);
                                    m_parser.SaveObromexIniSetting();
                                }
                                catch (Exception ex)
                                {
                                    log.Error("Exception : " + ex.Message);
                                }
                            }

                        }
                        
                    }
                    // Always false, so the reply's final flag field is always 0.
                    var resetpass = false;

                    await pipe.WriteLineAsync(string.Format("User\t{0}\t{1}\t{2}\t{3}\tend", domainUserPart, userLogin, cpInst.ToUnprotectedString(enc_cred_val), resetpass ? "1" : "0"));
                    await pipe.FlushAsync();
                    return;
                }
                else
                {
                    await pipe.WriteLineAsync("Error,Invalid Authentication");
                    await pipe.FlushAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                pipe.WriteLine("Error,Confirm failed.");
                pipe.Flush();
            }
        }
        /// <summary>
        /// Returns the text that starts two characters after the first colon, which skips the colon
        /// and the character after it. For example, "a: b" gives "b" and "a:b" gives "". Text with
        /// no colon, or with the colon at index 0, is returned unchanged. A string ending in its
        /// first colon, such as "a:", makes Substring throw.
        /// </summary>
        private string ParseString(string pstring)
        {
            string retdata = pstring;
            int n = retdata.IndexOf(":");
            if (n > 0)
            {
                retdata = retdata.Substring(n+2);
            }
            return (retdata);
        }
        /// <summary>
        /// Returns the text from the first "{" onward. Text with no brace, or with the brace at
        /// index 0, is returned unchanged. For example, "t: {\"k\":1}" gives "{\"k\":1}".
        /// </summary>
        private string ParseStringwithBracket(string pstring)
        {
            string retdata = pstring;
            int n = retdata.IndexOf("{");
            if (n > 0)
            {
                retdata = retdata.Substring(n);
            }
            return (retdata);
        }
        private string OSDetails()
        {
            // The three values are joined with no separator between them.
            return (Environment.OSVersion.ToString() + Environment.MachineName + Environment.Version);
        }
        /// <summary>
        /// Returns true when the credentials fail to validate or, if an admin account is given,
        /// when the password has expired. The context binds as the admin when one is given and
        /// otherwise as the user. If an exception occurs before validation, validPass stays true
        /// and the method returns false.
        /// </summary>
        private bool CheckIfPasswordNeedsToBeReset(string userDomain, string userName, string userPass, string adminUser, string adminPass)
        {
            bool validPass = true;
            try
            {
                using (var pcuser = new PrincipalContext(ContextType.Domain, userDomain, string.IsNullOrEmpty(adminUser) ? userName : adminUser, string.IsNullOrEmpty(adminUser) ? userPass : adminPass))
                {
                    validPass = pcuser.ValidateCredentials(userName, userPass);
                }

                if (validPass && !string.IsNullOrEmpty(adminUser))
                {
                    using (DomainController pdc = DomainController.FindOne(new DirectoryContext(DirectoryContextType.Domain, userDomain, adminUser, adminPass)))
                    {
                        using (var searcher = pdc.GetDirectorySearcher())
                        {
                            // Escaping keeps characters in the user name from changing the
                            // structure of the LDAP filter.
                            searcher.Filter = string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(userName));
                            searcher.SizeLimit = 10;
                            var result = searcher.FindOne();

                            if (result != null)
                            {
                                // TimeSpan.Days truncates toward zero. A password that expires in
                                // 10 hours gives 0 and is therefore counted as expired.
                                if(((DateTime)result.GetDirectoryEntry().InvokeGet("PasswordExpirationDate") - DateTime.Now).Days <= 0)
                                {
                                    validPass = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.Info("Unable to check for validity: " + ex.Message);
            }

            return !validPass;
        }
        /// <summary>
        /// Replaces each LDAP filter special character with a backslash and two hex digits, one
        /// character at a time, so escape sequences already emitted are never processed again. For
        /// example, "a*b" becomes "a\2ab". Null input returns null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return null;
            var escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }
        /// <summary>
        /// Returns null for lengths under 4. Position 0 is a digit, position 1 is a special
        /// character, the second-to-last is lowercase and the last is uppercase. Every other
        /// position draws from the combined set of 6 + 25 + 25 + 10 = 66 characters. The lowercase
        /// set omits 'l' and the uppercase set omits 'I'. At length 4 there are no middle
        /// characters, giving a result such as "7$kQ".
        /// </summary>
        private string CreateRandomPassword(int passwordLength)
        {
            if (passwordLength < 4) return null;

            string allowedLowerChars = "abcdefghijkmnopqrstuvwxyz";
            string allowedUpperChars = "ABCDEFGHJKLMNOPQRSTUVWXYZ";
            string allowedNumeric = "0123456789";
            string allowedSpecials = "!$<>^%";

            StringBuilder allAllowedChars = new StringBuilder(256);

            allAllowedChars.Append(allowedSpecials).Append(allowedLowerChars).Append(allowedUpperChars).Append(allowedNumeric);

            char[] chars = new char[passwordLength];

            using (RandomNumberGenerator rd = RandomNumberGenerator.Create())
            {
                for (int i = 2; i < passwordLength - 2; i++)
                {
                    chars[i] = allAllowedChars[NextRandom(rd, allAllowedChars.Length)];
                }
                chars[passwordLength - 2] = allowedLowerChars[NextRandom(rd, allowedLowerChars.Length)];
                chars[passwordLength - 1] = allowedUpperChars[NextRandom(rd, allowedUpperChars.Length)];
                chars[0] = allowedNumeric[NextRandom(rd, allowedNumeric.Length)];
                chars[1] = allowedSpecials[NextRandom(rd, allowedSpecials.Length)];
            }

            return new string(chars);
        }
        /// <summary>
        /// Draws uniformly from 0 to maxExclusive - 1 by rejecting the top values, whose remainders
        /// would otherwise favour small results. For 66: uint.MaxValue % 66 is 3, so the limit is
        /// 4294967292, which equals 66 × 65075262; the four values from the limit up are redrawn.
        /// maxExclusive must be positive, or the remainder divides by zero.
        /// </summary>
        private static int NextRandom(RandomNumberGenerator rng, int maxExclusive)
        {
            byte[] bytes = new byte[4];
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxExclusive);
            uint value;
            do
            {
                rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);
            return (int)(value % (uint)maxExclusive);
        }
        /// <summary>
        /// A blocking GET whose timeout is in milliseconds. HttpWebRequest throws WebException for
        /// error statuses and timeouts, and the calling handler's catch reports it.
        /// </summary>
        private string GetUrl(string uri, int timeout = 20000)
        {

            var client = (HttpWebRequest)WebRequest.Create(uri);
            client.ContentType = "application/json";
            client.Accept = "application/json";
            client.Timeout = timeout;
            using (var resp = (HttpWebResponse)client.GetResponse())
            {
                using (var dataStream = resp.GetResponseStream())
                {
                    using (var reader = new StreamReader(dataStream))
                    {
                        return (reader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Sends the client credentials as the custom headers "client_id" and "client_secret".
        /// ContentLength is the UTF-8 byte count rather than the character count; for example, "é"
        /// counts as two bytes.
        /// </summary>
        private string PostUrlWithHeader(string uri, string packet, string client_id, string client_secret, int timeout = 20000)
        {
            var postBytes = Encoding.UTF8.GetBytes(packet);
            var client = (HttpWebRequest)WebRequest.Create(uri);
            client.Method = "POST";
            client.ContentType = "application/json";
            client.Accept = "*/*";
            client.Timeout = timeout;
            client.Headers["client_id"] = client_id;
            client.Headers["client_secret"] = client_secret;
            client.ContentLength = postBytes.Length;
            using (var dataStream = client.GetRequestStream())
            {
                dataStream.Write(postBytes, 0, postBytes.Length);
            }
            using (var resp = (HttpWebResponse)client.GetResponse())
            {
                using (var dataStream = resp.GetResponseStream())
                {
                    using (var reader = new StreamReader(dataStream))
                    {
                        return (reader.ReadToEnd());
                    }
                }
            }
        }
        /// <summary>
        /// Same as PostUrlWithHeader but with the PUT method and a JSON Accept header.
        /// </summary>
        private string PutUrlWithHeader(string uri, string packet, string client_id, string client_secret, int timeout = 20000)
        {
            var postBytes = Encoding.UTF8.GetBytes(packet);
            var client = (HttpWebRequest)WebRequest.Create(uri);
            client.Method = "PUT";
            client.ContentType = "application/json";
            client.Accept = "application/json";
            client.Timeout = timeout;
            client.Headers["client_id"] = client_id;
            client.Headers["client_secret"] = client_secret;
            client.ContentLength = postBytes.Length;
            using (var dataStream = client.GetRequestStream())
            {
                dataStream.Write(postBytes, 0, postBytes.Length);
            }
            using (var resp = (HttpWebResponse)client.GetResponse())
            {
                using (var dataStream = resp.GetResponseStream())
                {
                    using (var reader = new StreamReader(dataStream))
                    {
                        return (reader.ReadToEnd());
                    }
                }
            }
        }
        /// <summary>
        /// A POST without credential headers. The callers shown all pass 30000 ms instead of the
        /// default.
        /// </summary>
        private string PostUrl(string uri, string packet, int timeout=50000)
        {
            var postBytes = Encoding.UTF8.GetBytes(packet);
            var client = (HttpWebRequest)WebRequest.Create(uri);
            client.Method = "POST";
            client.ContentType = "application/json";
            client.Accept = "application/json";
            client.Timeout = timeout;
            client.ContentLength = postBytes.Length;
            using (var dataStream = client.GetRequestStream())
            {
                dataStream.Write(postBytes, 0, postBytes.Length);
            }
            using (var resp = (HttpWebResponse)client.GetResponse())
            {
                using (var dataStream = resp.GetResponseStream())
                {
                    using (var reader = new StreamReader(dataStream))
                    {
                        return (reader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Logs the message and then forwards the exception to Error subscribers; the null check
        /// skips the forwarding when there are none.
        /// </summary>
        private void OnError(Exception exception)
        {
            log.Error("OnError called: " + exception.Message);
            if (Error != null)
            {
                Error(exception);
            }
            
        }
    }
}
