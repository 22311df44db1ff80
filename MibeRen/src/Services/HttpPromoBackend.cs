using System.Text;

namespace MibeRen.Services;

/// <summary>
/// The promo backend over HTTP, under LauncherConfig.PromoBaseUrl. The wire format:
///   GET  config                                   → {"open","contractEvery","resetHour","message"}
///   POST claim, form name, link1, link2, link3     → a reply
///   GET  status?claim=&lt;claim&gt;&amp;key=&lt;key&gt; → a reply
/// A reply is {"ok","code","state","message","claim","key","name","seq","contract","final","links"},
/// each link {"slot","ok","message","host","site","post"}. JSON names are camelCase and the form is
/// URL-encoded. The states are WAITING, ACCEPTED, SENT, SEND_FAILED, REJECTED and EXPIRED; a refusal
/// has ok false, a code and no state.
/// </summary>
internal sealed class HttpPromoBackend(string baseUrl) : IPromoBackend
{
    private static readonly HttpClient Http = LauncherHttp.Create(TimeSpan.FromSeconds(15));
    private readonly Uri _base = new(baseUrl.TrimEnd('/') + "/");

    public async Task<(int StatusCode, string Body)> GetAsync(string query, CancellationToken token)
    {
        using var response = await Http.GetAsync(new Uri(_base, query), token);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(token));
    }

    public async Task<(int StatusCode, string Body)> PostFormAsync(string query, string form, CancellationToken token)
    {
        using var content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
        using var response = await Http.PostAsync(new Uri(_base, query), content, token);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(token));
    }
}
