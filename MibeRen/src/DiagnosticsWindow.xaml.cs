/*
 * Shows a diagnostics dialog for crash reporting: a toggle for automatic error reports, a button
 * that sets up early crash-dump capture, and a cleanup action for stored crash records. The
 * constructor picks a CrashReportStore (preview fixtures in candidate builds, otherwise the client
 * root) and fills in the initial control states. The store's Usage feeds the size display and the
 * cleanup prompt, and Maintain does the actual clearing.
 */
using MibeRen.Models;
using MibeRen.Services;
using System.Windows;
using System.Windows.Controls;

namespace MibeRen;
public partial class DiagnosticsWindow : Window
{
    private readonly LauncherConfig _config;
    private readonly CrashReportStore? _store;
    /// <summary>
    /// Stays false while the constructor sets AutomaticReports, so any change event raised by that
    /// setup does not write back to the config or raise ReportPreferenceChanged.
    /// </summary>
    private bool _ready;
    internal event Action? ReportPreferenceChanged;
    public DiagnosticsWindow(LauncherConfig config, bool gameRunning, string deliveryStatus)
    {
        _config = config; InitializeComponent(); LauncherWindowChrome.Apply(this);
        // The store can be null when TryCreate fails, and every later use checks for that.
        _store = CandidateBuild.Enabled ? new CrashReportStore(Path.Combine(AppContext.BaseDirectory, "preview-fixtures", "client"), Path.Combine(AppContext.BaseDirectory, "preview-fixtures", "private"), Path.Combine(AppContext.BaseDirectory, "preview-fixtures", "dumps")) : CrashReportStore.TryCreate(config.GetClientRoot());
        AutomaticReports.IsChecked = config.AutomaticErrorReports;
        DeliveryStatus.Text = string.IsNullOrWhiteSpace(config.ErrorReportEndpoint) ? "자동 보고 수신 서버 연결 대기" : deliveryStatus ?? "자동 보고 연결 대기";
        ClearRecords.IsEnabled = !gameRunning && _store is not null;
        if (gameRunning) CleanupStatus.Text = "게임 종료 후 기록을 정리할 수 있습니다.";
        // A true result from ReadConfiguration disables the button. If the read throws, the button
        // stays enabled so the user can still try to configure capture.
        try { ConfigureCapture.IsEnabled = !EarlyCrashCapture.ReadConfiguration(out _); } catch { ConfigureCapture.IsEnabled = true; }
        // Candidate or isolated-state runs override the earlier status text and always disable
        // capture setup.
        if (CandidateBuild.Enabled || InstalledPaths.IsolatedStateRoot is not null) { DeliveryStatus.Text = "개발 후보 · 실제 수집·전송·Windows 설정 변경 안 함"; ConfigureCapture.IsEnabled = false; }
        RefreshUsage();
        _ready = true;
    }
    /// <summary>
    /// Usage returns (count, bytes), and bytes are shown as binary gigabytes: 1,610,612,736 bytes
    /// becomes 1.50 GB. A missing store shows 0.00 GB and a count of 0.
    /// </summary>
    private void RefreshUsage() { try { var usage = _store?.Usage() ?? (0, 0L); UsageText.Text = $"{usage.Item2 / 1024d / 1024d / 1024d:0.00} GB · {usage.Item1:N0}개"; } catch { UsageText.Text = "기록 용량 확인 필요"; } }
    private void ReportsChanged(object sender, RoutedEventArgs e) { if (!_ready) return; _config.AutomaticErrorReports = AutomaticReports.IsChecked == true; ReportPreferenceChanged?.Invoke(); }
    private async void ConfigureCapture_Click(object sender, RoutedEventArgs e)
    {
        if (CandidateBuild.Enabled || InstalledPaths.IsolatedStateRoot is not null) return;
        ConfigureCapture.IsEnabled = false;
        try { await EarlyCrashCapture.PrepareAsync(_config.GetClientRoot(), CancellationToken.None); CleanupStatus.Text = "다음 게임 실행부터 원본 충돌 덤프 수집을 준비합니다."; }
        catch (Exception ex) { CleanupStatus.Text = "수집 설정을 완료하지 못했습니다: " + ex.Message; ConfigureCapture.IsEnabled = true; }
    }
    private async void ClearRecords_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null) return; (int count, long bytes) before;
        try { before = _store.Usage(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CleanupStatus.Text = "기록 용량을 확인하지 못했습니다: " + ex.Message; return; }
        // Anything other than Yes cancels the cleanup before any file is touched.
        if (MessageBox.Show(this, $"오류 기록 {before.count:N0}개 · {before.bytes / 1024d / 1024d / 1024d:0.00} GB를 정리할까요?\n사용 중인 파일은 제외합니다.", "오류 로그 비우기", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        ClearRecords.IsEnabled = false;
        try
        {
            // Maintain runs on a worker thread so the window stays responsive. Item1 is the number
            // of records removed and Item2 the number kept because they are in use.
            var cleaned = await Task.Run(() => _store.Maintain(clear: true));
            CleanupStatus.Text = $"{cleaned.Item1:N0}개 정리 완료" + (cleaned.Item2 > 0 ? $" · 사용 중인 {cleaned.Item2:N0}개 보관" : "");
            RefreshUsage();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CleanupStatus.Text = "기록 정리를 완료하지 못했습니다: " + ex.Message; }
        finally { ClearRecords.IsEnabled = true; }
    }
}
