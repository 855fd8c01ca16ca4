// Stand-in: a small local replacement of the ad service, for tests and the example.
// It computes every answer from the request and the data file (ads.json); nothing is canned.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaNia.Stubs.AdServer;

public sealed class StandInAdServer : IDisposable
{
    private sealed class Session { public string Id; public string AppId; public string Token; public string RefreshToken; public string Region; }
    private sealed class App { public string SecretKey; public bool AdClosable; public int AdRotationInterval; }
    private sealed class ApiError : Exception { public int Code; public ApiError(int code, string message) : base(message) { Code = code; } }

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, App> _apps = new();
    private readonly Dictionary<string, JsonArray> _units = new();
    private readonly Dictionary<string, Session> _byToken = new();
    private readonly Dictionary<string, Session> _bySession = new();
    private readonly List<(string Session, string ProductId, string UnitId)> _pending = new();
    private readonly HashSet<string> _media = new();
    private readonly List<(string Route, JsonElement Body)> _reports = new();

    public string BaseAddress { get; }

    /// <summary>A copy of the reports recorded so far, taken under the server's lock.</summary>
    public List<(string Route, JsonElement Body)> Reports { get { lock (_gate) return _reports.ToList(); } }

    private StandInAdServer(string baseAddress, JsonNode data)
    {
        BaseAddress = baseAddress;
        foreach (var app in data["apps"]?.AsArray() ?? new JsonArray())
            _apps[(string)app["appId"]] = new App { SecretKey = (string)app["secretKey"], AdClosable = (bool?)app["adClosable"] ?? true, AdRotationInterval = (int?)app["adRotationInterval"] ?? 0 };
        foreach (var unit in data["units"]?.AsObject() ?? new JsonObject())
        {
            _units[unit.Key] = unit.Value?.AsArray() ?? new JsonArray();
            foreach (var ad in _units[unit.Key])
                foreach (var kind in ad?["media"]?.AsObject() ?? new JsonObject())
                    _media.Add(((string)kind.Value?["url"] ?? "").Trim('/'));
        }
    }

    public static StandInAdServer Start(string dataFile = null)
    {
        dataFile ??= Path.Combine(Path.GetDirectoryName(typeof(StandInAdServer).Assembly.Location) ?? AppContext.BaseDirectory, "ads.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new StandInAdServer($"http://127.0.0.1:{port}", data);
        server._listener.Prefixes.Add(server.BaseAddress + "/");
        server._listener.Start();
        _ = Task.Run(server.LoopAsync);
        return server;
    }

    public void AddPendingInstall(string sessionId, string productId, string unitId)
    {
        lock (_gate) _pending.Add((sessionId, productId, unitId));
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            if (ctx.Request.HttpMethod == "GET" && path.StartsWith("media/"))
            {
                // Only the media that the data file lists is served.
                if (!_media.Contains(path))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                var bytes = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? TinyPng() : Encoding.ASCII.GetBytes("stand-in video bytes for " + path);
                ctx.Response.ContentType = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "video/mp4";
                ctx.Response.OutputStream.Write(bytes);
                return;
            }
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            JsonNode data = null; int code = 0; string message = "";
            try { data = Handle(ctx.Request, path, body); }
            catch (ApiError e) { code = e.Code; message = e.Message; }
            var answer = new JsonObject { ["code"] = code, ["message"] = message, ["data"] = data };
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer.ToJsonString()));
        }
        catch (Exception) { try { ctx.Response.StatusCode = 500; } catch (Exception) { } }
        finally { try { ctx.Response.Close(); } catch (Exception) { } }
    }

    private JsonNode Handle(HttpListenerRequest req, string route, string body)
    {
        if (req.HttpMethod != "POST") throw new ApiError(404, "unknown route");
        var appId = req.Headers["X-App-Id"];
        var timestamp = req.Headers["X-Timestamp"] ?? "";
        if (appId == null || !_apps.TryGetValue(appId, out var app)) throw new ApiError(401, "unknown app");
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(app.SecretKey));
        var expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(appId + "\n" + timestamp + "\n" + body))).ToLowerInvariant();
        if (!string.Equals(expected, req.Headers["X-Signature"]?.Trim(), StringComparison.OrdinalIgnoreCase)) throw new ApiError(401, "bad signature");

        JsonElement json;
        try { json = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body).RootElement.Clone(); }
        catch (JsonException) { throw new ApiError(400, "bad body"); }
        if (json.ValueKind != JsonValueKind.Object) throw new ApiError(400, "bad body");

        switch (route)
        {
            case "init":
                if (Str(json, "appId") != appId) throw new ApiError(401, "app id mismatch");
                var region = Str(json, "region");
                var created = new Session { Id = Guid.NewGuid().ToString("N"), AppId = appId, Region = string.IsNullOrEmpty(region) ? "US" : region };
                lock (_gate) { _bySession[created.Id] = created; Renew(created); }
                Record(route, json); // with the push channel URI the app handed on
                return SessionData(created, app);
            case "token/refresh":
                lock (_gate)
                {
                    if (!_bySession.TryGetValue(Str(json, "sessionId") ?? "", out var s) || s.RefreshToken != Str(json, "refreshToken") || s.AppId != appId)
                        throw new ApiError(403, "unknown refresh token");
                    Renew(s);
                    return SessionData(s, app);
                }
            case "cmp/accept": case "cmp/decline":
                if (string.IsNullOrEmpty(Str(json, "consentStatus"))) throw new ApiError(400, "consentStatus required");
                Record(route, json);
                return null;
        }

        var known = new[] { "ads", "events", "feedback", "reward", "push/close", "push/toast", "installs/report", "installs/pending" };
        if (!known.Contains(route)) throw new ApiError(404, "unknown route");
        var auth = req.Headers["Authorization"] ?? "";
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
        Session session;
        lock (_gate)
            if (!_byToken.TryGetValue(token, out session) || session.AppId != appId) throw new ApiError(403, "missing or unknown token");

        switch (route)
        {
            case "ads":
                var unitId = Str(json, "unitId");
                if (string.IsNullOrEmpty(unitId)) throw new ApiError(400, "unitId required");
                if (!_units.TryGetValue(unitId, out var ads)) throw new ApiError(404, "unknown unit");
                var mediaType = (Str(json, "mediaType") ?? "").ToLowerInvariant();
                bool filter = mediaType is "image" or "web" or "video";
                int count = json.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n) ? n : 1;
                if (count <= 0) count = 1;
                var result = new JsonArray();
                foreach (var ad in ads)
                {
                    if (result.Count >= count) break;
                    if (filter && ad?["media"]?[mediaType] == null) continue;
                    result.Add(Absolutize(ad.DeepClone()));
                }
                return new JsonObject { ["ads"] = result };
            case "reward":
                if (string.IsNullOrEmpty(Str(json, "unitId")) || string.IsNullOrEmpty(Str(json, "rewardId")))
                    throw new ApiError(400, "unitId and rewardId required");
                Record(route, json);
                return null;
            case "installs/pending":
                var sid = Str(json, "sessionId") ?? session.Id;
                var apps = new JsonArray();
                lock (_gate)
                    foreach (var p in _pending.Where(p => p.Session == sid))
                        apps.Add(new JsonObject { ["productId"] = p.ProductId, ["unitId"] = p.UnitId });
                return new JsonObject { ["apps"] = apps };
            case "installs/report":
                Record(route, json);
                var reported = Str(json, "sessionId") ?? session.Id;
                var settled = json.TryGetProperty("apps", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Select(a => (Str(a, "productId"), Str(a, "unitId"))).ToList() : new();
                lock (_gate) _pending.RemoveAll(p => p.Session == reported && settled.Contains((p.ProductId, p.UnitId)));
                return null;
            default:
                Record(route, json);
                return null;
        }
    }

    private void Renew(Session s)
    {
        if (s.Token != null) _byToken.Remove(s.Token);
        s.Token = Guid.NewGuid().ToString("N");
        s.RefreshToken = Guid.NewGuid().ToString("N");
        _byToken[s.Token] = s;
    }

    private static JsonObject SessionData(Session s, App app) => new()
    {
        ["token"] = s.Token, ["refreshToken"] = s.RefreshToken, ["sessionId"] = s.Id,
        ["region"] = s.Region, ["adClosable"] = app.AdClosable, ["adRotationInterval"] = app.AdRotationInterval,
    };

    private JsonNode Absolutize(JsonNode ad)
    {
        if (ad?["media"] is JsonObject media)
            foreach (var kind in media)
                if (kind.Value?["url"] is JsonValue v && v.TryGetValue<string>(out var url) && url.StartsWith("/"))
                    kind.Value["url"] = BaseAddress + url;
        return ad;
    }

    private void Record(string route, JsonElement body)
    {
        lock (_gate) _reports.Add((route, body));
    }

    private static string Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // Builds a valid 1x1 grey PNG (signature, IHDR, IDAT with a stored zlib block, IEND).
    private static byte[] TinyPng()
    {
        var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(ms, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0 });
        byte[] raw = { 0, 128 }; // filter byte + one grey pixel
        uint a = 1, b = 0;
        foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var adler = (b << 16) | a;
        Chunk(ms, "IDAT", new byte[] { 0x78, 0x01, 1, 2, 0, 0xFD, 0xFF, raw[0], raw[1], (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler });
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (var x in typed)
        {
            crc ^= x;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        crc ^= 0xFFFFFFFF;
        s.Write(BigEndian((uint)data.Length)); s.Write(typed); s.Write(BigEndian(crc));
    }

    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
}
