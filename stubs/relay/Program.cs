// Stand-in for the relay service that the program's remote access talks to; the real service is not
// reachable here. Run it bound to this machine only: dotnet Relay.dll --urls http://127.0.0.1:PORT
// It keeps accounts in memory and serves the endpoints RemoteApi calls and the /live WebSocket that
// RemoteClient joins as host or remote. Billing always answers unpaid: no payment is ever
// confirmed. Paid access is granted only by POST /stand-in/grant carrying the X-Grant-Key header
// equal to the RELAY_GRANT_KEY environment variable, which only the tests set; without that
// variable the endpoint does not exist.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();
var relay = new Relay();
string? grantKey = Environment.GetEnvironmentVariable("RELAY_GRANT_KEY");

app.MapGet("/health", () => new { ok = true, accountPasswordChange = true, recovery = "available", billing = "sandbox" });
app.MapPost("/auth/register", (JsonObject body) => {
    string username = Text(body, "username"), password = Text(body, "password");
    if (username.Length < 3 || username.Length > 40 || !username.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '.' || c == '_' || c == '-'))
        return Error(400, "Use 3-40 lowercase letters, digits, dots, dashes or underscores for the username.");
    if (password.Length < 12 || password.Length > 128) return Error(400, "Use a 12-128 character password.");
    lock (relay) {
        if (relay.Accounts.ContainsKey(username)) return Error(409, "That username is taken.");
        Account account = new Account { Username = username, Email = Text(body, "email") };
        account.SetPassword(password);
        relay.Accounts[username] = account;
        return Results.Ok(relay.Login(account));
    }
});
app.MapPost("/auth/login", (JsonObject body) => {
    lock (relay) {
        return relay.Accounts.TryGetValue(Text(body, "username"), out Account? account) && account.Checks(Text(body, "password"))
            ? Results.Ok(relay.Login(account)) : Error(401, "Wrong username or password.");
    }
});
app.MapPost("/auth/logout", (HttpRequest request) => { lock (relay) relay.Tokens.Remove(Relay.Bearer(request)); return Results.Ok(new { ok = true }); });
// Answers with the same message for any body; this stub looks up no account and sends no link,
// though the reply says one was sent.
app.MapPost("/auth/request-reset", () => Results.Ok(new { message = "If the username and recovery email match an account, a reset link has been sent." }));
app.MapGet("/account", (HttpRequest request) => relay.Signed(request, account => Results.Ok(new {
    username = account.Username, email = account.Email, paidUntil = account.PaidUntil,
    station = account.StationId == null ? null : new { id = account.StationId, name = account.StationName } })));
app.MapPost("/account/password", (HttpRequest request, JsonObject body) => relay.Signed(request, account => {
    if (!account.Checks(Text(body, "currentPassword"))) return Error(403, "The current password is wrong.");
    string next = Text(body, "newPassword");
    if (next.Length < 12 || next.Length > 128) return Error(400, "Use a 12-128 character password.");
    account.SetPassword(next);
    foreach (string token in relay.Tokens.Where(pair => pair.Value.Account == account).Select(pair => pair.Key).ToList()) relay.Tokens.Remove(token);
    return Results.Ok(new { message = "Password changed. Sign in again with the new password." });
}));
app.MapPost("/account/recovery-email", (HttpRequest request, JsonObject body) => relay.Signed(request, account => {
    if (!account.Checks(Text(body, "password"))) return Error(403, "The current password is wrong.");
    // The address is stored at once and no verification link is sent, though the reply says one
    // was.
    account.Email = Text(body, "email");
    return Results.Ok(new { message = "A verification link was sent to " + account.Email + "." });
}));
app.MapPost("/stations", (HttpRequest request, JsonObject body) => relay.Signed(request, account => {
    string name = Text(body, "name").Trim();
    if (name.Length < 1 || name.Length > 50) return Error(400, "Enter a call sign of 1-50 characters.");
    account.StationId ??= Guid.NewGuid().ToString("N");
    account.StationName = name;
    return Results.Ok(new { id = account.StationId, name });
}));
app.MapPost("/billing/subscribe", (HttpRequest request) => relay.Signed(request, account =>
    Results.Ok(new { paid = false, url = "https://" + request.Host.Value + "/billing/subscription-checkout?order=" + Guid.NewGuid().ToString("N") })));
app.MapGet("/billing/status", (HttpRequest request) => relay.Signed(request, account => Results.Ok(new {
    canManage = account.Renewal, renewal = account.Renewal ? "On" : "Off",
    nextBilling = account.Renewal ? DateTimeOffset.FromUnixTimeMilliseconds(account.PaidUntil).ToString("o") : "",
    message = account.PaidUntil > Relay.Now() ? "Remote access is active." : "No active subscription." })));
app.MapPost("/billing/cancel-renewal", (HttpRequest request) => relay.Signed(request, account => {
    bool ok = account.Renewal;
    account.Renewal = false;
    return Results.Ok(new { ok });
}));
if (!string.IsNullOrEmpty(grantKey))
    app.MapPost("/stand-in/grant", (HttpRequest request, JsonObject body) => {
        if (request.Headers["X-Grant-Key"] != grantKey) return Error(403, "Wrong grant key.");
        lock (relay) {
            if (!relay.Accounts.TryGetValue(Text(body, "username"), out Account? account)) return Error(404, "No such account.");
            account.PaidUntil = Relay.Now() + (long)(body["days"]?.GetValue<double>() ?? 30) * 86400000L;
            account.Renewal = true;
            return Results.Ok(new { ok = true, paidUntil = account.PaidUntil });
        }
    });
app.Map("/live", async context => {
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    await relay.Serve(new Peer(await context.WebSockets.AcceptWebSocketAsync()));
});
app.Run();

static string Text(JsonObject body, string key) { return body[key] is JsonValue value && value.TryGetValue(out string? text) ? text : ""; }
static IResult Error(int status, string error) { return Results.Json(new { error }, statusCode: status); }

sealed class Account {
    public string Username = "", Email = "";
    public string? StationId, StationName;
    public long PaidUntil;
    public bool Renewal;
    byte[] salt = Array.Empty<byte>(), hash = Array.Empty<byte>();
    public void SetPassword(string password) { salt = RandomNumberGenerator.GetBytes(16); hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32); }
    public bool Checks(string password) { return CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32)); }
}

sealed record Session(Account Account, long Expires);

sealed class Peer {
    public readonly WebSocket Socket;
    public readonly SemaphoreSlim Sending = new SemaphoreSlim(1);
    public string Id = Guid.NewGuid().ToString("N"), StationId = "", Role = "";
    public Peer(WebSocket socket) { Socket = socket; }
    public async Task Send(JsonNode message) {
        byte[] data = Encoding.UTF8.GetBytes(message.ToJsonString());
        await Sending.WaitAsync();
        try { await Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None); } catch (WebSocketException) { } finally { Sending.Release(); }
    }
}

// Everything is guarded by locking the Relay itself.
sealed class Relay {
    public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
    public readonly Dictionary<string, Session> Tokens = new Dictionary<string, Session>();
    readonly List<Peer> peers = new List<Peer>();
    public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    public static string Bearer(HttpRequest request) { string header = request.Headers.Authorization.ToString(); return header.StartsWith("Bearer ") ? header.Substring(7) : ""; }

    public object Login(Account account) {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Tokens[token] = new Session(account, Now() + 12 * 3600000L);
        return new { token, expires = Tokens[token].Expires, paidUntil = account.PaidUntil,
            station = account.StationId == null ? null : new { id = account.StationId, name = account.StationName } };
    }

    Account? Find(string token) { lock (this) return Tokens.TryGetValue(token, out Session? session) && session.Expires > Now() ? session.Account : null; }

    public IResult Signed(HttpRequest request, Func<Account, IResult> action) {
        Account? account = Find(Bearer(request));
        if (account == null) return Results.Json(new { error = "Sign in again." }, statusCode: 401);
        lock (this) return action(account);
    }

    // The first message must be auth; after "ready" the peer's messages are routed within its station.
    public async Task Serve(Peer peer) {
        try {
            JsonObject? auth = await Receive(peer);
            Account? account = auth == null ? null : Find((string?)auth["token"] ?? "");
            string error = auth == null || (string?)auth["type"] != "auth" || account == null ? "Sign in again."
                : account.PaidUntil <= Now() ? "Remote access requires an active subscription."
                : account.StationId == null || (string?)auth["stationId"] != account.StationId ? "Share the amplifier station first." : "";
            // The client ends the link on the error; aborting first could drop the error unread.
            if (error != "") { await peer.Send(new JsonObject { ["type"] = "error", ["error"] = error }); await Receive(peer); return; }
            peer.StationId = account!.StationId!;
            peer.Role = (string?)auth!["role"] == "host" ? "host" : "remote";
            lock (this) peers.Add(peer);
            await peer.Send(new JsonObject { ["type"] = "ready", ["session"] = peer.Id, ["serverTime"] = Now() });
            for (JsonObject? message; (message = await Receive(peer)) != null;) await Route(peer, message);
        } catch (Exception error) when (error is WebSocketException || error is JsonException || error is InvalidOperationException) {
        } finally {
            lock (this) peers.Remove(peer);
            peer.Socket.Abort();
        }
    }

    async Task Route(Peer peer, JsonObject message) {
        string type = (string?)message["type"] ?? "";
        List<Peer> targets;
        lock (this) targets = peers.Where(other => other.StationId == peer.StationId && other != peer).ToList();
        if (type == "ping") await peer.Send(new JsonObject { ["type"] = "pong", ["serverTime"] = Now() });
        else if (type == "telemetry" && peer.Role == "host")
            foreach (Peer remote in targets.Where(other => other.Role == "remote")) await remote.Send(new JsonObject { ["type"] = "telemetry", ["line"] = (string?)message["line"] });
        else if (type == "command" && peer.Role == "remote") {
            Peer? host = targets.LastOrDefault(other => other.Role == "host");
            message["session"] = peer.Id;
            if (host != null) await host.Send(message);
            else await peer.Send(new JsonObject { ["type"] = "ack", ["id"] = (string?)message["id"], ["ok"] = false, ["error"] = "The amplifier station is not online.", ["session"] = peer.Id });
        } else if (type == "ack" && peer.Role == "host")
            foreach (Peer remote in targets.Where(other => other.Id == (string?)message["session"])) await remote.Send(message.DeepClone());
    }

    static async Task<JsonObject?> Receive(Peer peer) {
        byte[] buffer = new byte[16384];
        int count = 0;
        WebSocketReceiveResult result;
        do {
            if (count == buffer.Length) throw new InvalidOperationException("Message too large.");
            result = await peer.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            count += result.Count;
        } while (!result.EndOfMessage);
        return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count)) as JsonObject;
    }
}
