/*
 * Launcher settings with default values: server host and login port, patch, feed, report and promo
 * locations, the 32- and 64-bit client executable paths and argument template, display and timeout
 * options, and a resolver for the client install folder.
 */
namespace MibeRen.Models;

public sealed class LauncherConfig
{
    public string ServerHost { get; set; } = "203.0.113.15";
    public int LoginPort { get; set; } = 2106;
    public string PatchBaseUrl { get; set; } = "https://cdn.example/updates/";
    public string ManifestFile { get; set; } = "manifest.json";
    public string NewsFeedUrl { get; set; } = "https://cdn.example/updates/launcher-feed.json";
    public string ErrorReportEndpoint { get; set; } = DefaultErrorReportEndpoint;
    public const string DefaultErrorReportEndpoint = "https://reports.example/crash-reports/";
    public bool AutomaticErrorReports { get; set; } = true;
    public string PromoBaseUrl { get; set; } = "https://promo.example/promo/";

    public bool BackgroundMotion { get; set; } = true;
    public string ClientRoot { get; set; } = "";
    public string Client32Executable { get; set; } = @"bin32\aion.bin";
    public string Client64Executable { get; set; } = @"bin64\aion.bin";
    public string ClientLauncherScript { get; set; } = "";
    /// <summary>
    /// The {SERVER_IP} and {LOGIN_PORT} tokens are placeholders, and this class keeps them as text
    /// without substituting them.
    /// </summary>
    public string ClientArguments { get; set; } = "-ip:{SERVER_IP} -port:{LOGIN_PORT} -cc:0 -dist:93 -lang:kor -megaphone -st -ingamebrowser -vip";
    public string PreferredArchitecture { get; set; } = "64";
    public string DiscordUrl { get; set; } = "";
    public string LocalVersion { get; set; } = "1.2.0";
    public int StatusTimeoutMilliseconds { get; set; } = 2000;

    /// <summary>
    /// A blank or whitespace ClientRoot falls back to the installer's default directory. Any other
    /// value is trimmed and has environment variables such as %APPDATA% expanded.
    /// </summary>
    public string GetClientRoot() =>
        string.IsNullOrWhiteSpace(ClientRoot)
            ? MibeRen.Services.FullClientInstaller.DefaultDirectory
            : Environment.ExpandEnvironmentVariables(ClientRoot.Trim());
}
