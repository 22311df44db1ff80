// Stand-in for the error-report collector (ErrorReportEndpoint): it enrols a device by the id and
// secret it first sends, keeps the reports, asks for the original dumps that reports name and the
// inventory still holds, and takes dumps and diagnostic zips in chunks, all kept in one folder:
// reports/<reportId>.json, originals/<dumpId>.dmp (or .unavailable with the client's reason) and
// diagnostics/<diagnosticId>.zip. Offsets and SHA-256 come from the bytes received.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LocalServers;

public sealed class ReportCollector
{
    private sealed record Dump(string Device, long Bytes, string Sha256);
    private sealed class Upload(string device, string key, long bytes, string sha256, string path)
    {
        public string Device { get; } = device;
        public string Key { get; } = key;
        public long Bytes { get; } = bytes;
        public string Sha256 { get; } = sha256;
        public string Path { get; } = path;
        public string State { get; set; } = "open";
    }

    private readonly object _gate = new();
    private readonly string _folder;
    private readonly Dictionary<string, string> _devices = [];
    private readonly HashSet<string> _reports = [];
    private readonly Dictionary<string, Dump> _dumps = [];
    private readonly Dictionary<string, HashSet<string>> _inventory = [];
    private readonly Dictionary<string, Upload> _requests = [], _diagnostics = [];

    private ReportCollector(string folder)
    {
        _folder = Directory.CreateDirectory(folder).FullName;
        foreach (var sub in new[] { "reports", "originals", "diagnostics", "partial" })
            Directory.CreateDirectory(System.IO.Path.Combine(_folder, sub));
    }

    /// <summary>The reports, original dumps and diagnostic zips received, under folder.</summary>
    public static void Map(WebApplication app, string folder, string prefix = "/crash-reports")
    {
        var collector = new ReportCollector(folder);
        var routes = app.MapGroup(prefix + "/client");
        routes.MapPost("reports", collector.ReportAsync);
        routes.MapPost("inventory", collector.InventoryAsync);
        routes.MapGet("requests", collector.Requests);
        routes.MapPost("unavailable", collector.UnavailableAsync);
        routes.MapPost("requests/{id}/chunk", (HttpRequest http, string id, long offset) =>
            collector.ChunkAsync(http, collector._requests, id, offset));
        routes.MapPost("complete", async (HttpRequest http) =>
            await collector.CompleteAsync(http, collector._requests, "requestId", "originals"));
        routes.MapPost("diagnostics", collector.DiagnosticAsync);
        routes.MapPost("diagnostics/{id}/chunk", (HttpRequest http, string id, long offset) =>
            collector.ChunkAsync(http, collector._diagnostics, id, offset));
        routes.MapPost("diagnostics/complete", async (HttpRequest http) =>
            await collector.CompleteAsync(http, collector._diagnostics, "diagnosticId", "diagnostics"));
    }

    /// <summary>Starts the collector on a free loopback port; its endpoint is Urls + /crash-reports/.</summary>
    public static Task<WebApplication> StartAsync(string folder) =>
        Loopback.StartAsync(app => Map(app, folder));

    /// <summary>The device id, once its secret matches the one it enrolled with; a report may enrol.</summary>
    private string? Device(HttpRequest http, bool enrol = false)
    {
        string device = http.Headers["X-Moon-Device"].ToString();
        string auth = http.Headers.Authorization.ToString();
        if (!Regex.IsMatch(device, "^[a-f0-9]{32}$") || !auth.StartsWith("Bearer ")) return null;
        string secret = auth["Bearer ".Length..];
        lock (_gate)
        {
            if (_devices.TryGetValue(device, out var known)) return known == secret ? device : null;
            if (!enrol) return null;
            _devices[device] = secret;
            return device;
        }
    }

    private static async Task<JsonElement> BodyAsync(HttpRequest http) =>
        (await JsonDocument.ParseAsync(http.Body)).RootElement;

    private async Task<IResult> ReportAsync(HttpRequest http)
    {
        if (Device(http, enrol: true) is not { } device) return Results.Unauthorized();
        var report = await BodyAsync(http);
        string id = report.GetProperty("reportId").GetString() ?? "";
        if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) return Results.BadRequest();
        await File.WriteAllTextAsync(System.IO.Path.Combine(_folder, "reports", id + ".json"), report.GetRawText());
        lock (_gate)
        {
            _reports.Add(id);
            if (report.TryGetProperty("dump", out var dump) && dump.ValueKind == JsonValueKind.Object
                && dump.GetProperty("available").GetBoolean())
                _dumps[dump.GetProperty("id").GetString()!] = new(device, dump.GetProperty("bytes").GetInt64(),
                    dump.GetProperty("sha256").GetString()!);
        }
        return Results.Json(new { accepted = true, reportId = id });
    }

    private async Task<IResult> InventoryAsync(HttpRequest http)
    {
        if (Device(http) is not { } device) return Results.Unauthorized();
        var body = await BodyAsync(http);
        lock (_gate) _inventory[device] = body.GetProperty("dumpIds").EnumerateArray().Select(x => x.GetString()!).ToHashSet();
        return Results.Json(new { received = true });
    }

    /// <summary>One request per reported dump that the device's inventory still holds, until it is complete or unavailable.</summary>
    private IResult Requests(HttpRequest http)
    {
        if (Device(http) is not { } device) return Results.Unauthorized();
        lock (_gate)
        {
            var held = _inventory.GetValueOrDefault(device) ?? [];
            foreach (var (dumpId, dump) in _dumps.Where(x => x.Value.Device == device && held.Contains(x.Key)))
                if (!_requests.Values.Any(r => r.Key == dumpId))
                {
                    string id = Guid.NewGuid().ToString("N");
                    _requests[id] = new(device, dumpId, dump.Bytes, dump.Sha256, Partial(id));
                }
            var open = _requests.Where(x => x.Value.Device == device && x.Value.State == "open")
                .Select(x => new { id = x.Key, dumpId = x.Value.Key, bytes = x.Value.Bytes, sha256 = x.Value.Sha256, offset = Length(x.Value.Path) })
                .ToArray();
            return Results.Json(new { requests = open });
        }
    }

    private async Task<IResult> UnavailableAsync(HttpRequest http)
    {
        if (Device(http) is not { } device) return Results.Unauthorized();
        var body = await BodyAsync(http);
        lock (_gate)
        {
            if (!_requests.TryGetValue(body.GetProperty("requestId").GetString() ?? "", out var request) || request.Device != device)
                return Results.NotFound();
            request.State = "unavailable";
            File.WriteAllText(System.IO.Path.Combine(_folder, "originals", request.Key + ".unavailable"),
                body.GetProperty("reason").GetString());
        }
        return Results.Json(new { received = true });
    }

    private async Task<IResult> DiagnosticAsync(HttpRequest http)
    {
        if (Device(http) is not { } device) return Results.Unauthorized();
        var body = await BodyAsync(http);
        string id = body.GetProperty("diagnosticId").GetString() ?? "";
        string reportId = body.GetProperty("reportId").GetString() ?? "";
        lock (_gate)
        {
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$") || !_reports.Contains(reportId)) return Results.NotFound();
            if (!_diagnostics.TryGetValue(id, out var upload))
                _diagnostics[id] = upload = new(device, reportId, body.GetProperty("size").GetInt64(),
                    body.GetProperty("sha256").GetString()!, Partial(id));
            return upload.Device == device ? Results.Json(new { offset = Length(upload.Path) }) : Results.Unauthorized();
        }
    }

    /// <summary>Appends a chunk that starts where the received bytes end; the reply is the new end.</summary>
    private async Task<IResult> ChunkAsync(HttpRequest http, Dictionary<string, Upload> uploads, string id, long offset)
    {
        if (Device(http) is not { } device) return Results.Unauthorized();
        Upload? upload;
        lock (_gate) uploads.TryGetValue(id, out upload);
        if (upload is null || upload.Device != device || upload.State != "open") return Results.NotFound();
        using var buffer = new MemoryStream();
        await http.Body.CopyToAsync(buffer);
        lock (_gate)
        {
            long length = Length(upload.Path);
            if (offset != length) return Results.Json(new { offset = length }, statusCode: 409);
            if (length + buffer.Length > upload.Bytes) return Results.BadRequest();
            using (var file = new FileStream(upload.Path, FileMode.Append)) buffer.WriteTo(file);
            return Results.Json(new { offset = Length(upload.Path) });
        }
    }

    private async Task<IResult> CompleteAsync(HttpRequest http, Dictionary<string, Upload> uploads, string name, string kept)
    {
        if (Device(http) is not { } device) return Results.Unauthorized();
        var body = await BodyAsync(http);
        string id = body.GetProperty(name).GetString() ?? "";
        lock (_gate)
        {
            if (!uploads.TryGetValue(id, out var upload) || upload.Device != device || !File.Exists(upload.Path))
                return Results.NotFound();
            string sha256;
            using (var file = File.OpenRead(upload.Path)) sha256 = Convert.ToHexString(SHA256.HashData(file));
            bool received = Length(upload.Path) == upload.Bytes && sha256 == upload.Sha256;
            if (received)
            {
                upload.State = "complete";
                File.Move(upload.Path, System.IO.Path.Combine(_folder, kept,
                    kept == "originals" ? upload.Key + ".dmp" : id + ".zip"), true);
            }
            return Results.Json(new { received, sha256 });
        }
    }

    private string Partial(string id) => System.IO.Path.Combine(_folder, "partial", id);

    private static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;
}
