using System.Diagnostics;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

internal sealed class PromoConfigReply
{
    public bool Open { get; init; }
    public int ContractEvery { get; init; }
    public int ResetHour { get; init; }
    public string Message { get; init; } = "";

    /// <summary>The rules shown before the server answers.</summary>
    internal static PromoConfigReply Default() => new() { Open = true, ContractEvery = 5, ResetHour = 6 };
}

internal sealed class PromoSlotReply
{
    public int Slot { get; init; }
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string Host { get; init; } = "";
    public string Site { get; init; } = "";
    public long Post { get; init; }
}

internal sealed class PromoReplyDto
{
    public bool Ok { get; init; }
    public string Code { get; init; } = "";
    public string State { get; init; } = "";
    public string Message { get; init; } = "";
    public string Claim { get; init; } = "";
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public int Seq { get; init; }
    public bool Contract { get; init; }
    public bool Final { get; init; }
    public PromoSlotReply[] Links { get; init; } = [];
}

/// <summary>
/// The promo reward rules, claims and their status, through the launcher's HTTP backend. The
/// caller's cancellation comes through as OperationCanceledException; an HTTP timeout becomes a
/// TimeoutException, and a server error or unreadable reply an HttpRequestException.
/// </summary>
internal sealed class PromoClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IPromoBackend _backend;

    public PromoClient() => _backend = new HttpPromoBackend(BaseUrl());

    internal Task<PromoConfigReply> ConfigAsync(CancellationToken token) =>
        CallAsync<PromoConfigReply>(t => _backend.GetAsync("config", t), token);

    internal Task<PromoReplyDto> ClaimAsync(string name, IReadOnlyList<string> links, CancellationToken token)
    {
        var fields = new[] { "name=" + Uri.EscapeDataString(name) }
            .Concat(links.Select((link, index) => "link" + (index + 1) + "=" + Uri.EscapeDataString(link)));
        return CallAsync<PromoReplyDto>(t => _backend.PostFormAsync("claim", string.Join("&", fields), t), token);
    }

    internal Task<PromoReplyDto> StatusAsync(string claim, string key, CancellationToken token) =>
        CallAsync<PromoReplyDto>(t => _backend.GetAsync(
            "status?claim=" + Uri.EscapeDataString(claim) + "&key=" + Uri.EscapeDataString(key), t), token);

    private static string BaseUrl()
    {
        try { return new ConfigService().Load().PromoBaseUrl; }
        catch (Exception) { return new LauncherConfig().PromoBaseUrl; }
    }

    /// <summary>
    /// A refusal comes as JSON with any status below 500, and is read like a success.
    /// </summary>
    private static async Task<T> CallAsync<T>(Func<CancellationToken, Task<(int StatusCode, string Body)>> send,
        CancellationToken token)
    {
        (int status, string body) reply;
        try { reply = await send(token); }
        catch (OperationCanceledException error) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("홍보 보상 서버가 응답하지 않습니다.", error);
        }
        if (reply.status is < 200 or >= 500) throw new HttpRequestException("홍보 보상 서버 오류: " + reply.status);
        try { return JsonSerializer.Deserialize<T>(reply.body, Json) ?? throw new JsonException("empty reply"); }
        catch (JsonException error) { throw new HttpRequestException("홍보 보상 서버의 응답을 읽지 못했습니다.", error); }
    }
}

/// <summary>
/// The last accepted claim, kept in the launcher's state folder so a reopened window can show it.
/// Neither Load nor Save throws: a missing or corrupt file loads empty.
/// </summary>
internal sealed class PromoLastClaim
{
    public string Claim { get; set; } = "";
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime SubmittedUtc { get; set; }

    private static string FilePath => Path.Combine(InstalledPaths.StateRoot, "promo-last-claim.json");

    internal static PromoLastClaim Load()
    {
        try
        {
            var value = JsonSerializer.Deserialize<PromoLastClaim>(File.ReadAllText(FilePath));
            return value is { Claim: not null, Key: not null, Name: not null } ? value : new();
        }
        catch (Exception) { return new(); }
    }

    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(InstalledPaths.StateRoot);
            ResumableDownload.WriteJson(FilePath, this);
        }
        catch (Exception error) { Trace.WriteLine("PROMO_LAST_CLAIM " + error.GetType().Name); }
    }
}
