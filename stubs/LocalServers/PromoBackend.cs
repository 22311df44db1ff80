// Stand-in for the promo reward backend (LauncherConfig.PromoBaseUrl), in the wire format that
// HttpPromoBackend describes. The rules come from its settings. A claim is refused for a blank
// name, a link that is not an http(s) address, the same post twice (in one claim or an earlier
// one) and a name that already claimed this promo day. An accepted claim gets a running sequence
// number per name, every ContractEvery-th one a contract, and each status query moves it one step,
// WAITING, ACCEPTED, then SENT, which is final.
using System.Text.RegularExpressions;

namespace LocalServers;

public sealed record PromoSettings(bool Open = true, int ContractEvery = 5, int ResetHour = 6, string Message = "");

public sealed class PromoBackend
{
    private sealed record Link(int Slot, bool Ok, string Message, string Host = "", string Site = "", long Post = 0);
    private sealed class Claim(string key, string name, int seq, bool contract, Link[] links)
    {
        public string Key { get; } = key;
        public string Name { get; } = name;
        public int Seq { get; } = seq;
        public bool Contract { get; } = contract;
        public Link[] Links { get; } = links;
        public int Step { get; set; }
    }

    private static readonly string[] States = ["WAITING", "ACCEPTED", "SENT"];
    private readonly object _gate = new();
    private readonly PromoSettings _settings;
    private readonly Dictionary<string, Claim> _claims = [];
    private readonly Dictionary<string, int> _sequence = [];
    private readonly Dictionary<string, DateOnly> _lastDay = [];
    private readonly HashSet<string> _posts = [];

    private PromoBackend(PromoSettings settings) => _settings = settings;

    public static void Map(WebApplication app, PromoSettings settings, string prefix = "/promo")
    {
        var backend = new PromoBackend(settings);
        app.MapGet(prefix + "/config", () => Results.Json(new
        {
            open = settings.Open, contractEvery = settings.ContractEvery, resetHour = settings.ResetHour, message = settings.Message
        }));
        app.MapPost(prefix + "/claim", async (HttpRequest request) => backend.Submit(await request.ReadFormAsync()));
        app.MapGet(prefix + "/status", (string claim, string key) => backend.Status(claim, key));
    }

    /// <summary>Starts the backend on a free loopback port; its base address is Urls + /promo/.</summary>
    public static Task<WebApplication> StartAsync(PromoSettings settings) =>
        Loopback.StartAsync(app => Map(app, settings));

    private static IResult Refuse(string code, string message, IEnumerable<Link>? links = null) =>
        Results.Json(new { ok = false, code, state = "", message, links = links ?? [] });

    private IResult Submit(IFormCollection form)
    {
        if (!_settings.Open) return Refuse("CLOSED", _settings.Message.Length > 0 ? _settings.Message : "지금은 신청을 받지 않습니다.");
        string name = form["name"].ToString().Trim();
        var seen = new HashSet<string>();
        bool duplicate = false;
        var links = new List<Link>();
        for (int slot = 1; slot <= 3; slot++)
        {
            string text = form["link" + slot].ToString().Trim();
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                links.Add(new(slot, false, "http 또는 https 주소가 아닙니다."));
                continue;
            }
            string post = uri.Host.ToLowerInvariant() + uri.PathAndQuery.TrimEnd('/');
            lock (_gate)
                if (!seen.Add(post) || _posts.Contains(post))
                {
                    links.Add(new(slot, false, "이미 등록된 글입니다."));
                    duplicate = true;
                    continue;
                }
            var number = Regex.Match(uri.PathAndQuery, @"(\d+)(?!.*\d)");
            string[] labels = uri.Host.Split('.');
            links.Add(new(slot, true, "", uri.Host, labels.Length >= 2 ? labels[^2] : uri.Host,
                number.Success && long.TryParse(number.Value, out long value) ? value : 0));
        }
        if (name.Length == 0) return Refuse("BAD_NAME", "캐릭터 이름을 넣어 주세요.", links);
        if (links.Any(link => !link.Ok))
            return Refuse(duplicate ? "DUPLICATE_POST" : "BAD_LINK",
                "확인하지 못한 주소가 있습니다.", links);
        var day = DateOnly.FromDateTime(DateTime.Now.AddHours(-_settings.ResetHour));
        lock (_gate)
        {
            if (_lastDay.TryGetValue(name, out var last) && last == day)
                return Refuse("DAILY_NAME", "이 캐릭터는 오늘 이미 받았습니다.", links);
            _lastDay[name] = day;
            int seq = _sequence[name] = _sequence.GetValueOrDefault(name) + 1;
            _posts.UnionWith(seen);
            string id = Guid.NewGuid().ToString("N");
            var claim = _claims[id] = new(Guid.NewGuid().ToString("N"), name, seq, seq % Math.Max(1, _settings.ContractEvery) == 0, [.. links]);
            return Reply(id, claim);
        }
    }

    private IResult Status(string claim, string key)
    {
        lock (_gate)
        {
            if (!_claims.TryGetValue(claim, out var found) || found.Key != key) return Refuse("NOT_FOUND", "신청을 찾지 못했습니다.");
            found.Step = Math.Min(found.Step + 1, States.Length - 1);
            return Reply(claim, found);
        }
    }

    private static IResult Reply(string id, Claim claim) => Results.Json(new
    {
        ok = true, code = "OK", state = States[claim.Step], message = "", claim = id, key = claim.Key, name = claim.Name,
        seq = claim.Seq, contract = claim.Contract, final = claim.Step == States.Length - 1, links = claim.Links
    });
}
