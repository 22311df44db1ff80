/*
 * Main launcher window. On load it reads the config, acknowledges launcher self-update and
 * migration state, recovers an interrupted patch, and checks the installation. After that it polls
 * server status every 15 seconds and the feed and latest version every 5 minutes. The start button
 * runs one guarded operation in order: pending cleanup, activating an already owned game,
 * installing, waiting for a clear process state, launcher self-update, patching, then launching
 * with a polled progress display. The flags _isBusy, _closing and _closeReady, together with
 * _operationFinished, let a close wait for game shutdown and any running operation before the
 * window really closes. Background crash-report work is torn down and restarted through
 * StartAutomaticReports whenever config or installation changes, and candidate builds skip
 * launching, installing and updating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen;

public partial class MainWindow : Window
{
    private readonly ConfigService _configService = new();
    private readonly ServerStatusService _serverStatusService = new();
    private readonly PatchService _patchService = new();
    private readonly LauncherSelfUpdateService _launcherUpdater = new();
    /// <summary>
    /// Window-lifetime token, cancelled once when the close sequence starts. Each patch or repair
    /// run links its own source to it, so closing cancels everything while pausing cancels only the
    /// current run.
    /// </summary>
    private readonly CancellationTokenSource _updateCancellation = new();
    private readonly GameLaunchService _gameLaunchService = new();
    private readonly FeedService _feedService = new();
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _feedTimer;
    /// <summary>
    /// Polls the launch service's progress every 250 ms while a launch is being shown, because the
    /// launch progress is read rather than pushed.
    /// </summary>
    private readonly DispatcherTimer _launchProgressTimer;
    /// <summary>
    /// Measures time since BeginLaunchProgress and is passed to LaunchProgress.Detail on every
    /// timer tick.
    /// </summary>
    private readonly Stopwatch _launchElapsed = new();
    private LauncherConfig _config = new();
    private LauncherFeed _feed = new();
    private CrashReportDelivery? _reportDelivery;
    private Task? _reportTask;
    private CancellationTokenSource? _localReportsStop;
    private Task? _localReportsTask;
    /// <summary>
    /// Whether the background video may play; loaded from config on load and replaced by the
    /// settings dialog result.
    /// </summary>
    private bool _motion = true;
    /// <summary>
    /// True while a start, repair or removal runs; it blocks re-entry, the management and settings
    /// panels, and Escape-to-close.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set once the close sequence or a launcher restart begins; async paths check it after awaits
    /// so they stop touching the UI.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// When set, the next Closing event passes straight through instead of starting the shutdown
    /// pass.
    /// </summary>
    private bool _closeReady;
    /// <summary>
    /// Completed in the finally of start and repair; the Closing handler awaits it so the window
    /// does not close while an operation is still unwinding. RunContinuationsAsynchronously keeps
    /// the awaiting close continuation from running inline inside that finally block.
    /// </summary>
    private TaskCompletionSource? _operationFinished;
    /// <summary>
    /// Per-operation source linked to _updateCancellation, null when no patch or repair runs; the
    /// pause button cancels it.
    /// </summary>
    private CancellationTokenSource? _patchCancellation;
    /// <summary>
    /// Once media playback fails, UpdateVideo leaves the player alone for the rest of the window's
    /// life.
    /// </summary>
    private bool _videoFailed;
    /// <summary>
    /// Guards against timer ticks that arrive after EndLaunchProgress.
    /// </summary>
    private bool _launchProgressActive;
    /// <summary>
    /// Guards against progress reports posted after EndPatchProgress.
    /// </summary>
    private bool _patchProgressActive;
    internal const string ServerDiscordUrl = "https://discord.gg/EXAMPLE";

    /// <summary>
    /// Runs once, before the first MainWindow instance is constructed.
    /// </summary>
    static MainWindow() => WindowModePolicy.Register(typeof(MainWindow));

    public MainWindow()
    {
        InitializeComponent();
        WindowModePolicy.Attach(this);
        // The handler is marshalled to the dispatcher so the status text is set on the UI thread
        // whichever thread raises the event; updates are dropped once closing starts.
        _gameLaunchService.StatusChanged += value => Dispatcher.BeginInvoke(() =>
        {
            if (!_closing)
            {
                ActionStatusText.Text = value;
            }
        });
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _statusTimer.Tick += async (_, _) => await RefreshServerStatusAsync();
        _feedTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _feedTimer.Tick += async (_, _) => await LoadFeedAsync();
        _launchProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _launchProgressTimer.Tick += (_, _) => RenderLaunchProgress(_gameLaunchService.Progress,
            _launchElapsed.Elapsed);
        Loaded += MainWindow_Loaded;
        StateChanged += (_, _) => UpdateVideo();
        Closing += MainWindow_Closing;
        // Final teardown after the window has really closed. It also covers paths that set
        // _closeReady and skip the Closing handler's shutdown pass.
        Closed += (_, _) =>
        {
            _statusTimer.Stop();
            _feedTimer.Stop();
            EndLaunchProgress();
            _reportDelivery?.Dispose();
            CancelLocalReports();
        };
    }

    /// <summary>
    /// Two-pass close. The first pass cancels the close, cancels updates, stops timers and shuts
    /// the game service down, logging any error rather than rethrowing. It then waits for a running
    /// operation and posts a second Close with _closeReady set, which passes through at the top.
    /// Candidate builds close in a single pass. Extra close attempts during the wait are cancelled
    /// and ignored because _closing is already set.
    /// </summary>
    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeReady)
        {
            return;
        }
        if (CandidateBuild.Enabled)
        {
            _closeReady = true;
            return;
        }
        // Must be set before the first await, since the event's result is read as soon as this
        // async void handler yields.
        e.Cancel = true;
        if (_closing)
        {
            return;
        }
        _closing = true;
        _updateCancellation.Cancel();
        GameStartButton.IsEnabled = false;
        _statusTimer.Stop();
        _feedTimer.Stop();
        EndLaunchProgress();
        ActionStatusText.Text = "게임 종료 및 진단 기록 저장 중";
        try
        {
            try { await _gameLaunchService.ShutdownAsync(); }
            catch (Exception ex)
            {
                LauncherErrorLog.Write(_config.GetClientRoot(), ex);
            }
        }
        finally
        {
            if (_operationFinished is not null)
            {
                await _operationFinished.Task;
            }
            BackgroundVideo.Close();
            // The second Close is queued as a new dispatcher operation rather than called from
            // inside this continuation.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
            {
                _closeReady = true;
                Close();
            });
        }
    }

    /// <summary>
    /// Startup sequence. A config read failure falls back to defaults after a warning, and
    /// candidate builds stop after setting their labels. A failure to acknowledge the launcher
    /// update or migration closes the window at once through _closeReady, skipping the shutdown
    /// pass. A failed patch recovery leaves the start button disabled. Status and feed timers start
    /// only after their first manual refresh, and only if no close began during the awaits.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_closing)
        {
            return;
        }
        try
        {
            _config = _configService.Load();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"설정 파일을 읽지 못해 기본값을 사용합니다.\n{ex.Message}",
                "NOVA ONLINE", MessageBoxButton.OK, MessageBoxImage.Warning);
            _config = new LauncherConfig();
        }
        if (CandidateBuild.Enabled)
        {
            CurrentVersionText.Text = "개발 후보";
            LatestVersionText.Text = "미배포";
            GameStartButton.IsEnabled = false;
            ActionStatusText.Text = "개발 후보 · 게임 실행·설치·업데이트 연결 안 함";
            return;
        }
        StartAutomaticReports();
        _motion = _config.BackgroundMotion;
        try
        {
            // Any error in resolving or setting the video source just hides the video; startup
            // continues.
            BackgroundVideo.Source = new Uri(BackgroundVideoPath());
            UpdateVideo();
        }
        catch { BackgroundVideo.Visibility = Visibility.Collapsed; }
        CurrentVersionText.Text = _config.LocalVersion;
        LatestVersionText.Text = _config.LocalVersion;
        // Read before AcknowledgeStartup and handed to the background cleanup below.
        var acknowledgedJob = LauncherUpdateWorker.RestartJob;
        try
        {
            LauncherUpdateWorker.AcknowledgeStartup();
        }
        catch (Exception ex)
        {
            LauncherErrorLog.Write(_config.GetClientRoot(), ex);
            _closeReady = true;
            Close();
            return;
        }
        // The cleanup of old launcher update files runs only when no isolated state root is set.
        // It runs fire-and-forget on the thread pool, and its errors are only traced.
        if (InstalledPaths.IsolatedStateRoot is null)
        {
            var launcherPath = Environment.ProcessPath;
            if (launcherPath is not null)
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        LauncherUpdateCleanup.Run(launcherPath, acknowledgedJob,
                            DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"LAUNCHER_UPDATE_CLEANUP {ex.Message}");
                    }
                });
            }
        }
        try { LauncherMigration.AcknowledgeStartup(); }
        catch (Exception ex)
        {
            ActionStatusText.Text = $"런처 전환 확인에 실패했습니다: {ex.Message}";
            _closeReady = true;
            Close();
            return;
        }
        try
        {
            var connected = InstalledPaths.Load();
            if (connected is not null)
            {
                // Finishes or rolls back an interrupted patch in the connected game root before
                // anything else touches those files; it runs off the UI thread.
                await Task.Run(() => PatchService.Recover(connected.GameRoot));
            }
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = $"이전 업데이트 복구를 완료하지 못했습니다: {ex.Message}";
            GameStartButton.IsEnabled = false;
            return;
        }
        if (!FullClientInstaller.IsInstalled(_config.GetClientRoot()))
        {
            ActionStatusText.Text = "설치 관리에서 기존 게임을 연결하거나 새로 설치해 주세요";
            // The install dialog opens automatically only for in-place runs. It may lead to a
            // close, so _closing is checked again afterwards.
            if (InstalledPaths.IsInPlace && !_closing)
            {
                ShowInstallation();
                if (_closing)
                {
                    return;
                }
            }
        }
        else if (!InstalledPaths.IsInPlace)
        {
            // Installed, but not running in place: after a 20 second delay, fire-and-forget, the
            // launcher copy in the game folder is refreshed from the running executable.
            var profile = InstalledPaths.Load();
            var launcherPath = Environment.ProcessPath;
            if (profile is not null && launcherPath is not null)
            {
                var gameRoot = profile.GameRoot;
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(20));
                    GameFolderLauncherRefresh.TryRefresh(gameRoot, launcherPath);
                });
            }
        }
        await RefreshServerStatusAsync();
        if (_closing)
        {
            return;
        }
        _statusTimer.Start();
        await LoadFeedAsync();
        if (_closing)
        {
            return;
        }
        _feedTimer.Start();
    }

    /// <summary>
    /// Checks the latest version first, so LatestVersionText is current before the feed uses it.
    /// The remote feed is loaded with a fall-back to the local feed on any exception. Placeholder
    /// items keep both lists from showing empty. The update list shows only the first 5 entries;
    /// MoreUpdatesButton shows the full list.
    /// </summary>
    private async Task LoadFeedAsync()
    {
        await CheckLatestVersionAsync();
        if (_closing)
        {
            return;
        }
        try
        {
            _feed = await _feedService.LoadAsync(_config.NewsFeedUrl);
        }
        catch
        {
            _feed = await _feedService.LoadLocalAsync();
        }

        if (_feed.Notices.Count == 0)
        {
            _feed.Notices.Add(new LauncherFeedItem
            {
                Category = "안내",
                Title = "등록된 공지사항이 없습니다",
                Content = "새로운 소식은 이곳에서 확인할 수 있습니다."
            });
        }
        // Runs before the updates empty check, so anything it adds for the shown version counts
        // and suppresses the placeholder.
        UpdateNoticeService.EnsureCurrentVersion(_feed, LatestVersionText.Text);
        if (_feed.Updates.Count == 0)
        {
            _feed.Updates.Add(new LauncherFeedItem
            {
                Category = "업데이트",
                Title = "등록된 업데이트가 없습니다",
                Content = UpdateNoticeService.DetailsHint
            });
        }
        NoticeList.ItemsSource = _feed.Notices;
        UpdateList.ItemsSource = _feed.Updates.Take(5).ToList();
    }

    /// <summary>
    /// Probes the login port on the configured host within the configured timeout and colours the
    /// label green or red. The action text is replaced only when idle and not closing, so it never
    /// overwrites an operation's own messages. The priority is: a running owned game's diagnostic,
    /// then ready or install needed when online, or a connection hint when offline.
    /// </summary>
    private async Task RefreshServerStatusAsync()
    {
        var online = await _serverStatusService.IsOnlineAsync(
            _config.ServerHost,
            _config.LoginPort,
            _config.StatusTimeoutMilliseconds);

        if (online)
        {
            ServerStatusText.Text = "ONLINE";
            ServerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(139, 228, 42));
            ServerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(139, 228, 42));
            if (!_isBusy && !_closing)
            {
                ActionStatusText.Text = _gameLaunchService.HasOwnedGame
                    ? _gameLaunchService.DiagnosticStatus
                    : FullClientInstaller.IsInstalled(_config.GetClientRoot())
                        ? "게임 시작 준비 완료"
                        : "게임 설치가 필요합니다 · 시작 버튼에서 계속할 수 있습니다";
            }
        }
        else
        {
            ServerStatusText.Text = "OFFLINE";
            ServerStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 100, 100));
            ServerStatusDot.Fill = new SolidColorBrush(Color.FromRgb(255, 100, 100));
            if (!_isBusy && !_closing)
            {
                ActionStatusText.Text = _gameLaunchService.HasOwnedGame
                    ? _gameLaunchService.DiagnosticStatus
                    : "서버 연결을 확인해 주세요";
            }
        }
    }

    /// <summary>
    /// With no patch base URL configured, nothing is fetched and the label keeps the local version.
    /// Versions differing only in letter case count as equal. Any manifest error leaves the version
    /// label unchanged and shows only a status message.
    /// </summary>
    private async Task CheckLatestVersionAsync()
    {
        if (string.IsNullOrWhiteSpace(_config.PatchBaseUrl))
        {
            return;
        }

        try
        {
            var manifest = await _patchService.GetManifestAsync(_config);
            if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.Version))
            {
                LatestVersionText.Text = manifest.Version;
                if (!string.Equals(manifest.Version, _config.LocalVersion, StringComparison.OrdinalIgnoreCase))
                {
                    ActionStatusText.Text = "새 패치가 있습니다 · 시작 시 자동 적용";
                }
            }
        }
        catch
        {
            ActionStatusText.Text = "패치 서버에 연결할 수 없습니다";
        }
    }

    /// <summary>
    /// Main start flow, refused in isolated and candidate runs and while busy or closing.
    /// failureStage names the step that was running when an exception escaped; for example, a throw
    /// from UpdateAsync is recorded as patch_update.
    /// </summary>
    private async void GameStartButton_Click(object sender, RoutedEventArgs e)
    {
        if (InstalledPaths.IsolatedStateRoot is not null)
        {
            ActionStatusText.Text = "격리 검증에서는 게임을 실행하지 않습니다";
            return;
        }
        if (CandidateBuild.Enabled)
        {
            ActionStatusText.Text = "개발 후보에서는 게임을 실행하지 않습니다";
            return;
        }
        if (_isBusy || _closing)
        {
            return;
        }
        _isBusy = true;
        _operationFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _patchCancellation = CancellationTokenSource.CreateLinkedTokenSource(_updateCancellation.Token);
        GameStartButton.IsEnabled = false;
        var failureStage = "game_prepare";

        try
        {
            // If a game started by this launcher is still owned, it is brought forward and the run
            // ends; the finally block restores the button.
            await _gameLaunchService.RetryPendingCleanupAsync();
            if (_gameLaunchService.TryActivateOwnedGame())
            {
                return;
            }
            // Runs the installer when no profile or no installed client exists; cancelling that
            // dialog ends the run.
            if (InstalledPaths.Load() is null || !FullClientInstaller.IsInstalled(_config.GetClientRoot()))
            {
                if (!ShowInstallation()) { return; }
            }
            // Uses the window-lifetime token, so a close aborts this wait while the pause button,
            // not yet shown, cannot. Non-null advice means the process state is not clear: it is
            // shown and the run stops.
            var processAdvice = await GameProcessGuard.WaitForClearAsync(
                _updateCancellation.Token, _config.GetClientRoot());
            if (processAdvice is not null)
            {
                MessageBox.Show(processAdvice, "NOVA ONLINE",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without a patch base URL, patching and launcher self-update are skipped and the
            // client launches directly.
            if (!string.IsNullOrWhiteSpace(_config.PatchBaseUrl))
            {
                BeginPatchProgress();
                var progress = new Progress<PatchProgress>(ReportPatchProgress);
                failureStage = "patch_manifest";
                var manifest = await _patchService.GetManifestAsync(_config, _patchCancellation.Token);
                failureStage = "launcher_update";
                var updateCancellation = _patchCancellation.Token;
                // The gate prepares a launcher update from the manifest's entry, which may be
                // absent, and hands a prepared job off using the window token. On an update error
                // it records a report, restarts reporting so the new report is picked up, and
                // carries on with the game. A non-null result means a restart is needed.
                var updateNeedsRestart = await LauncherUpdateGate.RunAsync(
                    () => _launcherUpdater.PrepareAsync(
                        _config,
                        manifest?.LauncherUpdate,
                        progress,
                        updateCancellation),
                    job => _launcherUpdater.HandoffAsync(job, _updateCancellation.Token),
                    async updateError =>
                    {
                        await LauncherFailureReport.RecordAsync(
                            _config.GetClientRoot(), updateError, _config.LocalVersion,
                            "launcher_update_skipped");
                        StartAutomaticReports();
                        ActionStatusText.Text = "런처 업데이트를 건너뛰고 게임을 계속 준비합니다";
                    });
                if (updateNeedsRestart is not null)
                {
                    ActionStatusText.Text = "런처 업데이트 완료 · 다시 실행합니다";
                    // Both flags are set so the Closing handler passes straight through without
                    // the shutdown pass.
                    _closing = true;
                    _closeReady = true;
                    Close();
                    return;
                }

                // Captured before patching so ShouldShowCompletion can compare the old version
                // with the new one.
                var previousVersion = _config.LocalVersion;
                failureStage = "patch_update";
                var result = await _patchService.UpdateAsync(_config, progress, _patchCancellation.Token);
                EndPatchProgress();
                // Only a non-blank patched version is stored. It is saved to config, the update
                // list is rebuilt and a completion notice is shown modally when appropriate.
                if (!string.IsNullOrWhiteSpace(result.Version))
                {
                    _config.LocalVersion = result.Version;
                    CurrentVersionText.Text = result.Version;
                    LatestVersionText.Text = result.Version;
                    _configService.Save(_config);
                    var completion = UpdateNoticeService.EnsureCurrentVersion(_feed, result.Version);
                    UpdateList.ItemsSource = _feed.Updates.Take(5).ToList();
                    if (!_closing && completion is not null &&
                        UpdateNoticeService.ShouldShowCompletion(previousVersion, result.Version))
                    {
                        new NoticeWindow(completion, completed: true) { Owner = this }.ShowDialog();
                    }
                }
            }

            ActionStatusText.Text = "클라이언트를 실행하고 있습니다";
            if (_closing)
            {
                return;
            }
            BeginLaunchProgress();
            failureStage = "game_start";
            var launchResult = await _gameLaunchService.LaunchAsync(_config, "64");
            EndLaunchProgress();
            // Newlines are replaced with spaces so the message fits the single-line status text.
            ActionStatusText.Text = launchResult.Message.Replace(Environment.NewLine, " ");
            if (_closing)
            {
                return;
            }
            if (!launchResult.Success)
            {
                // Security-blocked launches get the assist flow instead of the plain warning box.
                if (launchResult.SecurityBlocked)
                {
                    await SecurityBlockAssist.OfferAsync(this, _config.GetClientRoot(),
                        launchResult.Message);
                    return;
                }
                MessageBox.Show(launchResult.Message, "NOVA ONLINE", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ActionStatusText.Text = _gameLaunchService.DiagnosticStatus;
            UpdateVideo();
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (OperationCanceledException) when (_patchCancellation?.IsCancellationRequested == true)
        {
            ActionStatusText.Text = "일시정지했습니다 · 게임 시작을 누르면 이어서 진행합니다";
        }
        catch (Exception ex)
        {
            // Any other failure is recorded with the current failureStage, and reporting is
            // restarted so the new record is picked up.
            await LauncherFailureReport.RecordAsync(
                _config.GetClientRoot(), ex, _config.LocalVersion, failureStage);
            StartAutomaticReports();
            ActionStatusText.Text = "패치 또는 실행 중 오류가 발생했습니다";
            if (SecurityFileBlock.IsBlocked(ex))
            {
                await SecurityBlockAssist.OfferAsync(this, _config.GetClientRoot(), ex.Message);
                return;
            }
            MessageBox.Show(ex.Message, "NOVA ONLINE", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            EndLaunchProgress();
            _isBusy = false;
            _operationFinished?.TrySetResult();
            _patchCancellation?.Dispose();
            _patchCancellation = null;
            GameStartButton.IsEnabled = !_closing;
            EndPatchProgress();
        }
    }

    /// <summary>
    /// Swaps the status text for the launch panel, restarts the stopwatch and draws an initial
    /// frame before the 250 ms polling starts.
    /// </summary>
    internal void BeginLaunchProgress()
    {
        _launchProgressActive = true;
        _launchElapsed.Restart();
        ActionStatusText.Visibility = Visibility.Collapsed;
        LaunchProgressPanel.Visibility = Visibility.Visible;
        RenderLaunchProgress(new LaunchProgress("게임 실행 준비 중"), TimeSpan.Zero);
        _launchProgressTimer.Start();
    }

    /// <summary>
    /// Ignored after EndLaunchProgress or once closing, so a late tick does not repaint. A null
    /// DisplayPercent gives an indeterminate bar with value 0.
    /// </summary>
    internal void RenderLaunchProgress(LaunchProgress progress, TimeSpan elapsed)
    {
        if (!_launchProgressActive || _closing)
        {
            return;
        }
        LaunchMessageText.Text = progress.Message;
        LaunchDetailText.Text = progress.Detail(elapsed);
        LaunchProgressBar.IsIndeterminate = progress.DisplayPercent is null;
        LaunchProgressBar.Value = progress.DisplayPercent ?? 0;
    }

    /// <summary>
    /// Called after a launch, in the start handler's finally, on close and on Closed. Each
    /// statement only resets state, so repeated calls end in the same result.
    /// </summary>
    internal void EndLaunchProgress()
    {
        _launchProgressActive = false;
        _launchProgressTimer.Stop();
        _launchElapsed.Stop();
        LaunchProgressBar.IsIndeterminate = false;
        LaunchProgressPanel.Visibility = Visibility.Collapsed;
        ActionStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Candidate builds never open the installer. ReportQueued restarts reporting while the dialog
    /// is open. The result is true only when the dialog returns true, in which case the labels are
    /// reset to the installed local version.
    /// </summary>
    private bool ShowInstallation()
    {
        if (CandidateBuild.Enabled)
        {
            return false;
        }
        var installer = new InstallWindow(_config, _configService) { Owner = this };
        installer.ReportQueued += StartAutomaticReports;
        var installed = installer.ShowDialog() == true;
        if (installed)
        {
            StartAutomaticReports();
            CurrentVersionText.Text = _config.LocalVersion;
            LatestVersionText.Text = _config.LocalVersion;
            ActionStatusText.Text = "설치 완료 · 게임 시작을 눌러 주세요";
        }
        return installed;
    }

    /// <summary>
    /// The item travels in the button's Tag. An http or https URL opens in the browser. A missing
    /// or invalid URL, or a browser failure, opens the notice inside the launcher instead.
    /// </summary>
    private void FeedItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not LauncherFeedItem item)
        {
            return;
        }

        try
        {
            if (TryOpenExternalUrl(item.Url))
            {
                return;
            }
        }
        catch (Exception)
        {
            // Without a browser the notice opens in the launcher instead.
        }

        new NoticeWindow(item) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// A missing or non-http(s) URL gives an information box. A browser start failure shows the URL
    /// so it can be typed in by hand.
    /// </summary>
    private void MoreNoticesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!TryOpenExternalUrl(_feed.MoreNoticesUrl))
            {
                MessageBox.Show("공지사항 더보기 주소가 등록되지 않았습니다.", "NOVA ONLINE", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception)
        {
            MessageBox.Show("브라우저를 열지 못했습니다. 아래 주소로 접속해 주세요.\n" +
                _feed.MoreNoticesUrl,
                "NOVA ONLINE", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void MoreUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        new UpdateHistoryWindow(_feed.Updates) { Owner = this }.ShowDialog();
    }

    private void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The boolean result is not needed, because the URL is a constant absolute https
            // address.
            TryOpenExternalUrl(ServerDiscordUrl);
        }
        catch (Exception)
        {
            MessageBox.Show("브라우저를 열지 못했습니다. 아래 주소로 접속해 주세요.\n" +
                ServerDiscordUrl,
                "NOVA ONLINE", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Only absolute http or https URIs are passed to the shell; for example, a mailto address or a
    /// relative path returns false without starting anything. Exceptions from Process.Start reach
    /// the callers, which catch them.
    /// </summary>
    private static bool TryOpenExternalUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = uri.ToString(),
            UseShellExecute = true
        });
        return true;
    }

    private void DragArea_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click is marked handled and does not start a drag. DragMove is called only
        // while the left button is still down.
        if (e.ClickCount > 1)
        {
            e.Handled = true;
            return;
        }
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Restarts reporting from scratch: the existing delivery and local loop are always torn down
    /// first, so repeated calls never stack workers. The local loop needs only an installed profile
    /// and runs every 30 seconds until cancelled. A non-cancellation error ends it with a trace
    /// line. Upload delivery starts only when reports are enabled and an endpoint is set; its setup
    /// failures are only traced.
    /// </summary>
    private void StartAutomaticReports()
    {
        _reportDelivery?.Dispose();
        _reportDelivery = null;
        CancelLocalReports();
        if (CandidateBuild.Enabled)
        {
            return;
        }
        if (InstalledPaths.Load() is null)
        {
            return;
        }

        // Each loop owns its source and disposes it in its own finally; the field holds it only
        // until CancelLocalReports swaps it out.
        var localStop = new CancellationTokenSource();
        _localReportsStop = localStop;
        // Read once on the UI thread; the running loop keeps this root even if the config later
        // changes.
        var root = _config.GetClientRoot();
        _localReportsTask = Task.Run(async () =>
        {
            try
            {
                var store = CrashReportStore.TryCreate(root);
                if (store is null)
                {
                    return;
                }
                do
                {
                    await LateCrashOriginal.ReconcileAsync(store);
                    store.Maintain();
                    // Cancellation during the 30 000 ms delay throws OperationCanceledException,
                    // caught below as a normal stop.
                    await Task.Delay(30_000, localStop.Token);
                } while (!localStop.IsCancellationRequested);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Trace.WriteLine($"LOCAL_REPORT_RECONCILE {ex.Message}");
            }
            finally
            {
                localStop.Dispose();
            }
        });

        if (!_config.AutomaticErrorReports || string.IsNullOrWhiteSpace(_config.ErrorReportEndpoint))
        {
            return;
        }
        try
        {
            var store = CrashReportStore.TryCreate(_config.GetClientRoot());
            if (store is null)
            {
                return;
            }
            _reportDelivery = new CrashReportDelivery(store, _config.ErrorReportEndpoint);
            _reportTask = _reportDelivery.StartAsync();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"OPTIONAL_AUTO_REPORT {ex.Message}");
        }
    }

    /// <summary>
    /// Interlocked.Exchange takes and clears the field in one step, so a source is cancelled at
    /// most once through this path. ObjectDisposedException is ignored because a loop that ended on
    /// its own has already disposed its source.
    /// </summary>
    private void CancelLocalReports()
    {
        var stop = Interlocked.Exchange(ref _localReportsStop, null);
        try
        {
            stop?.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The current delivery status is passed in. A preference change saves and restarts reporting
    /// at once, and the config is saved and reporting restarted again after the dialog closes.
    /// </summary>
    private void OpenDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        var diagnostics = new DiagnosticsWindow(_config, _gameLaunchService.HasOwnedGame,
            _reportDelivery?.Status)
        { Owner = this };
        diagnostics.ReportPreferenceChanged += () =>
        {
            _configService.Save(_config);
            StartAutomaticReports();
        };
        diagnostics.ShowDialog();
        _configService.Save(_config);
        StartAutomaticReports();
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        NewsPanel.Visibility = Visibility.Collapsed;
    }

    private void PromoRewardButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closing)
        {
            return;
        }
        new PromoRewardWindow { Owner = this }.ShowDialog();
    }

    private void News_Click(object sender, RoutedEventArgs e)
    {
        NewsPanel.Visibility = NewsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Not available while busy or closing. Connect is refused while an owned game runs; otherwise
    /// a chosen folder is connected and saved. Repair closes the panel before running. Remove asks
    /// for confirmation and runs the removal off the UI thread, reporting removed and preserved
    /// file counts.
    /// </summary>
    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _closing)
        {
            return;
        }
        var panel = new LauncherManagementWindow(_config) { Owner = this };
        panel.ConnectRequested += () =>
        {
            panel.Close();
            if (_gameLaunchService.HasOwnedGame)
            {
                ActionStatusText.Text = "게임 종료 후 폴더를 변경해 주세요";
            }
            else if (InstalledPaths.CanPrepareUnavailableGame(_config.GetClientRoot()) &&
                     FolderGameSelector.Choose(this) is { } path &&
                     FolderGameSelector.TryConnect(path, _config))
            {
                _configService.Save(_config);
                CurrentVersionText.Text = _config.LocalVersion;
                LatestVersionText.Text = _config.LocalVersion;
                ActionStatusText.Text = "게임을 연결했습니다";
                StartAutomaticReports();
            }
        };
        panel.RepairRequested += async () => { panel.Close(); await RepairAsync(); };
        panel.RemoveRequested += async () =>
        {
            panel.Close();
            if (_gameLaunchService.HasOwnedGame)
            {
                return;
            }
            if (MessageBox.Show(this,
                    "런처가 설치한 게임 파일만 제거할까요?\n직접 연결한 게임, 설정, 스크린샷과 수정한 파일은 보존됩니다.",
                    "게임 파일 제거", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            _isBusy = true;
            GameStartButton.IsEnabled = false;
            try
            {
                var result = await Task.Run(() =>
                    ManagedGameRemoval.Remove(_config.GetClientRoot()));
                ActionStatusText.Text =
                    $"게임 파일 {result.Removed}개 제거 · 수정 파일 {result.Preserved}개 보존";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "게임 제거 실패");
            }
            finally
            {
                _isBusy = false;
                GameStartButton.IsEnabled = true;
            }
        };
        panel.ShowDialog();
    }

    /// <summary>
    /// Uses the same busy, operation and cancellation protocol as the start flow, but patches with
    /// repairAll set and needs a connected profile. A close cancels the window token and therefore
    /// the linked source, so it lands in the same pause catch as the pause button.
    /// </summary>
    private async Task RepairAsync()
    {
        if (_isBusy || _closing || InstalledPaths.Load() is null) { return; }
        _isBusy = true;
        GameStartButton.IsEnabled = false;
        _operationFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _patchCancellation = CancellationTokenSource.CreateLinkedTokenSource(_updateCancellation.Token);
        try
        {
            BeginPatchProgress();
            var progress = new Progress<PatchProgress>(ReportPatchProgress);
            var result = await _patchService.UpdateAsync(_config, progress, _patchCancellation.Token, repairAll: true);
            EndPatchProgress();
            _config.LocalVersion = result.Version;
            _configService.Save(_config);
            CurrentVersionText.Text = result.Version;
            ActionStatusText.Text = $"전체 파일 검사 완료 · {result.DownloadedFiles}개 복구";
        }
        catch (OperationCanceledException) when (_patchCancellation?.IsCancellationRequested == true)
        {
            ActionStatusText.Text = "검사를 일시정지했습니다";
        }
        catch (Exception error)
        {
            await LauncherFailureReport.RecordAsync(
                _config.GetClientRoot(), error, _config.LocalVersion, "file_repair");
            StartAutomaticReports();
            ActionStatusText.Text = error.Message;
            MessageBox.Show(this, error.Message, "파일 검사 실패");
        }
        finally
        {
            _isBusy = false;
            GameStartButton.IsEnabled = !_closing;
            EndPatchProgress();
            _operationFinished?.TrySetResult();
            _patchCancellation?.Dispose();
            _patchCancellation = null;
        }
    }

    /// <summary>
    /// The dialog edits _config in place; on a true result the motion choice is taken from the
    /// dialog, then the config is saved and reporting and video are refreshed.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _closing)
        {
            return;
        }
        var panel = new LauncherSettingsWindow(_config, _motion) { Owner = this };
        if (panel.ShowDialog() == true)
        {
            _motion = panel.MotionEnabled;
            _configService.Save(_config);
            StartAutomaticReports();
            UpdateVideo();
        }
    }

    /// <summary>
    /// Prefers the video shipped beside the executable. When it is missing in an in-place run, the
    /// embedded resource is extracted under StateRoot and reused when an existing copy has the same
    /// length. A missing resource or any error returns the shipped path; if that fails to play,
    /// BackgroundVideo_Failed hides the player.
    /// </summary>
    private static string BackgroundVideoPath()
    {
        var delivered = Path.Combine(AppContext.BaseDirectory, "Assets",
            "Installed", "background.mp4");
        if (File.Exists(delivered) || !InstalledPaths.IsInPlace)
        {
            return delivered;
        }
        var installed = Path.Combine(InstalledPaths.StateRoot, "Assets", "background.mp4");
        try
        {
            using var embedded = typeof(MainWindow).Assembly.GetManifestResourceStream(
                "MibeRen.Installed.Assets/Installed/background.mp4");
            if (embedded is null)
            {
                return delivered;
            }
            if (File.Exists(installed) && new FileInfo(installed).Length == embedded.Length)
            {
                return installed;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
            LauncherUpdateProtocol.RequireRegularPath(installed);
            // The video is written under a unique temporary name, flushed to disk and then moved
            // over the target, so the final path never holds a partially written file.
            var temporary = installed + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                embedded.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, installed, overwrite: true);
            return installed;
        }
        catch { return delivered; }
    }

    /// <summary>
    /// Plays only with motion enabled, the window not minimized, no owned game running and no close
    /// in progress; otherwise pauses. It does nothing without a source or after a media failure.
    /// </summary>
    private void UpdateVideo()
    {
        if (BackgroundVideo.Source is null || _videoFailed)
        {
            return;
        }
        if (_motion && WindowState != WindowState.Minimized &&
            !_gameLaunchService.HasOwnedGame && !_closing)
        {
            BackgroundVideo.Visibility = Visibility.Visible;
            BackgroundVideo.Play();
        }
        else
        {
            BackgroundVideo.Pause();
        }
    }

    /// <summary>
    /// Rewinds and asks UpdateVideo again, so the video loops only while playback is still allowed.
    /// </summary>
    private void BackgroundVideo_Ended(object sender, RoutedEventArgs e)
    {
        BackgroundVideo.Position = TimeSpan.Zero;
        UpdateVideo();
    }

    private void BackgroundVideo_Failed(object? sender, ExceptionRoutedEventArgs e)
    {
        _videoFailed = true;
        BackgroundVideo.Close();
        BackgroundVideo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Resets the bar to 0%, enables pause and swaps the status text for the patch panel.
    /// </summary>
    internal void BeginPatchProgress()
    {
        _patchProgressActive = true;
        PatchProgressBar.Value = 0;
        PatchPercentText.Text = "0%";
        PatchMessageText.Text = "업데이트 준비 중";
        PausePatchButton.IsEnabled = true;
        ActionStatusText.Visibility = Visibility.Collapsed;
        PatchProgressPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Created on the UI thread through Progress&lt;T&gt;, so reports arrive there. Reports after
    /// EndPatchProgress are ignored. Non-finite values show as 0, others are clamped to 0..100, and
    /// the text is floored: 99.7 shows 99%, 150 shows 100% and NaN shows 0%.
    /// </summary>
    internal void ReportPatchProgress(PatchProgress value)
    {
        if (!_patchProgressActive)
        {
            return;
        }
        ActionStatusText.Text = value.Message;
        PatchMessageText.Text = value.Message;
        var percentage = double.IsFinite(value.Percentage)
            ? Math.Clamp(value.Percentage, 0, 100)
            : 0;
        PatchProgressBar.Value = percentage;
        PatchPercentText.Text = $"{Math.Floor(percentage)}%";
    }

    internal void EndPatchProgress()
    {
        _patchProgressActive = false;
        PausePatchButton.IsEnabled = false;
        PatchProgressPanel.Visibility = Visibility.Collapsed;
        ActionStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancels only the current run's linked source. The running patch or repair then surfaces
    /// OperationCanceledException and shows its paused message, while the button stays disabled to
    /// prevent a second request.
    /// </summary>
    private void PausePatch_Click(object sender, RoutedEventArgs e)
    {
        PausePatchButton.IsEnabled = false;
        PatchMessageText.Text = "안전하게 일시정지하는 중";
        _patchCancellation?.Cancel();
    }

    /// <summary>
    /// Escape closes the window only when no operation is running, and then goes through the normal
    /// two-pass close.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && !_isBusy)
        {
            Close();
        }
    }
}
