// STAND-IN for the sign-in server (the endpoint API at the TWServerUrl setting), which cannot be
// had here. It answers the calls that src/Pipes/Server.cs makes, with the shapes of src/Data, and
// keeps everything in memory: every answer is computed from what it was sent. It also takes the
// phone's approval of a login attempt, which the service never calls.
// Start: dotnet SignInServer.dll --port 5443 --code <activation code> --cert cert.pem --key key.pem
//        [--sync-age-hours 48]  (a fresh activation then reports its system details that old)
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
int port = int.Parse(builder.Configuration["port"] ?? "5443");
string activationCode = builder.Configuration["code"];
TimeSpan syncAge = TimeSpan.FromHours(double.Parse(builder.Configuration["sync-age-hours"] ?? "0"));
var certificate = X509Certificate2.CreateFromPemFile(builder.Configuration["cert"], builder.Configuration["key"]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// The issuer is the base URL exactly as the service holds it in TWServerUrl.
string issuer = "https://localhost:" + port;
var signingKey = RSA.Create(2048);
string keyId = NewToken(8);
var machines = new List<Machine>();
var attempts = new List<Attempt>();
var gate = new object();
var api = app.MapGroup("/endpoint-api/v1");

api.MapPost("/pendingEndpoint/activate", (JsonObject body) =>
{
    if (string.IsNullOrEmpty(activationCode) || (string)body["activationCode"] != activationCode)
    {
        return Results.BadRequest(new { error = "invalid activation code" });
    }
    var machine = new Machine { ClientId = NewToken(16), ClientSecret = NewToken(32), MachineId = Guid.NewGuid().ToString() };
    var user = machine.AddUser(body["user"]["msft"], null);
    machine.Synced(body["system"], DateTime.UtcNow - syncAge);
    lock (gate) machines.Add(machine);
    Console.WriteLine($"activated machine {machine.MachineId}: client id {machine.ClientId}, secret {machine.ClientSecret}, user {user.Username} ({user.MachineUserId})");
    return Results.Ok(new { clientId = machine.ClientId, clientSecret = machine.ClientSecret, machineId = machine.MachineId, machineUserId = user.MachineUserId });
});

api.MapPost("/endpoint/users", (HttpRequest request, JsonObject body) =>
{
    var machine = FindClient(request.Headers["client_id"], request.Headers["client_secret"]);
    if (machine == null) return Results.Unauthorized();
    User user;
    lock (gate) user = machine.AddUser(body["msft"], (string)body["emailAddress"]);
    Console.WriteLine($"registered user {user.Username} ({user.MachineUserId}) on machine {machine.MachineId}");
    return Results.Ok(new { machineUserId = user.MachineUserId });
});

api.MapPut("/endpoint/sync", (HttpRequest request, JsonObject body) =>
{
    var machine = FindClient(request.Headers["client_id"], request.Headers["client_secret"]);
    if (machine == null) return Results.Unauthorized();
    lock (gate) machine.Synced(body["system"], DateTime.UtcNow);
    Console.WriteLine($"synced machine {machine.MachineId}: {body["system"]?.ToJsonString()}");
    return Results.Ok(new { ResponseStatus = "synced" });
});

api.MapGet("/oidc/authorization", (string client_id, string response_type, string scope, string state, string redirect_uri) =>
{
    Machine machine;
    lock (gate) machine = machines.FirstOrDefault(m => m.ClientId == client_id);
    if (machine == null) return Results.Unauthorized();
    if (response_type != "code" || scope != "openid") return Results.BadRequest(new { error = "unsupported_response_type" });
    var attempt = new Attempt { Uuid = Guid.NewGuid().ToString(), Secret = NewToken(32), Machine = machine, State = state, RedirectUri = redirect_uri };
    lock (gate) attempts.Add(attempt);
    Console.WriteLine($"login attempt {attempt.Uuid} (secret {attempt.Secret}) for machine {machine.MachineId}");
    return Results.Ok(new
    {
        applicationName = "TWCP",
        applicationType = "OIDC - Windows Credential Provider",
        loginAttemptUuid = attempt.Uuid,
        loginAttemptSecret = attempt.Secret,
        returnUri = redirect_uri,
        lastSyncedAt = machine.LastSyncedAt.ToString("o")
    });
});

api.MapGet("/loginAttempts/{secret}", (string secret) =>
{
    Attempt attempt;
    lock (gate) attempt = attempts.FirstOrDefault(a => a.Secret == secret);
    if (attempt == null) return Results.NotFound();
    if (attempt.User == null) return Results.NoContent();
    return Results.Ok(new
    {
        verification = new { approved = true },
        redirectUri = attempt.RedirectUri,
        authorizationCode = attempt.Code,
        state = attempt.State,
        subscriptionCurrent = true
    });
});

// The phone's part: {"username": ..., "publicKey": ..., "publicKeyType": "RSA" or "EC"}, the key optional.
api.MapPost("/loginAttempts/{uuid}/approve", (string uuid, JsonObject body) =>
{
    lock (gate)
    {
        var attempt = attempts.FirstOrDefault(a => a.Uuid == uuid);
        if (attempt == null) return Results.NotFound();
        var user = attempt.Machine.Users.FirstOrDefault(u => u.Username == (string)body["username"]);
        if (user == null) return Results.BadRequest(new { error = "unknown user" });
        attempt.User = user;
        attempt.PublicKey = (string)body["publicKey"];
        attempt.PublicKeyType = (string)body["publicKeyType"];
        attempt.Code = NewToken(24);
        Console.WriteLine($"login attempt {uuid} approved for {user.Username}");
        return Results.Ok(new { approved = true });
    }
});

api.MapPost("/oidc/token", (JsonObject body) =>
{
    Attempt attempt;
    lock (gate)
    {
        attempt = attempts.FirstOrDefault(a => a.Code != null && a.Code == (string)body["code"]
            && a.Machine.ClientId == (string)body["client_id"] && a.Machine.ClientSecret == (string)body["client_secret"]);
        if (attempt == null) return Results.BadRequest(new { error = "invalid_grant" });
        // The code is good once.
        attempt.Code = null;
    }
    var claims = new JsonObject
    {
        ["iss"] = issuer,
        ["aud"] = attempt.Machine.ClientId,
        ["sub"] = attempt.User.MachineUserId,
        ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["exp"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
        ["http://obromex.com/claims/windows/cp/username"] = attempt.User.Username,
        ["http://obromex.com/claims/windows/cp/encrypted_credential"] = attempt.User.EncryptedCredential,
        ["http://obromex.com/claims/windows/cp/domain"] = attempt.User.DomainName,
        ["http://obromex.com/claims/windows/cp/alias_user"] = attempt.User.EmailAddress ?? attempt.User.Username
    };
    if (!string.IsNullOrEmpty(attempt.PublicKey))
    {
        claims["http://obromex.com/claims/windows/cp/offline"] = new JsonObject { ["publicKey"] = attempt.PublicKey, ["publicKeyType"] = attempt.PublicKeyType };
    }
    Console.WriteLine($"id token for {attempt.User.Username} on login attempt {attempt.Uuid}");
    return Results.Ok(new { access_token = NewToken(32), token_type = "Bearer", id_token = SignJwt(claims), expires_in = 300, scope = "openid" });
});

api.MapGet("/.well-known/openid-configuration", () => Results.Ok(new
{
    issuer,
    authorization_endpoint = issuer + "/endpoint-api/v1/oidc/authorization",
    token_endpoint = issuer + "/endpoint-api/v1/oidc/token",
    jwks_uri = issuer + "/endpoint-api/v1/.well-known/jwks.json",
    response_types_supported = new[] { "code" },
    subject_types_supported = new[] { "public" },
    id_token_signing_alg_values_supported = new[] { "RS256" }
}));

api.MapGet("/.well-known/jwks.json", () =>
{
    var parameters = signingKey.ExportParameters(false);
    return Results.Ok(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64Url(parameters.Modulus), e = Base64Url(parameters.Exponent) } } });
});

Console.WriteLine($"sign-in stand-in on {issuer}");
app.Run();

Machine FindClient(string clientId, string clientSecret)
{
    lock (gate) return machines.FirstOrDefault(m => m.ClientId == clientId && m.ClientSecret == clientSecret);
}

string SignJwt(JsonObject claims)
{
    string header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId }));
    string content = header + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
    byte[] signature = signingKey.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return content + "." + Base64Url(signature);
}

static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

class Machine
{
    public string ClientId, ClientSecret, MachineId;
    public DateTime LastSyncedAt;
    public JsonNode System;
    public List<User> Users = new List<User>();

    public User AddUser(JsonNode msft, string emailAddress)
    {
        var user = new User
        {
            MachineUserId = Guid.NewGuid().ToString(),
            DomainName = (string)msft["domainName"],
            Username = (string)msft["username"],
            EncryptedCredential = (string)msft["encryptedCredential"],
            EmailAddress = emailAddress
        };
        Users.Add(user);
        return user;
    }

    public void Synced(JsonNode system, DateTime at)
    {
        System = system?.DeepClone();
        LastSyncedAt = at;
    }
}

class User
{
    public string MachineUserId, DomainName, Username, EncryptedCredential, EmailAddress;
}

class Attempt
{
    public string Uuid, Secret, State, RedirectUri, Code, PublicKey, PublicKeyType;
    public Machine Machine;
    public User User;
}
