/*
 * Lets the user choose a game folder, then either installs the full client there or connects a
 * client that is already installed, and saves the choice into the launcher config. The constructor
 * picks the starting location. Start runs a guarded install followed by a patch update, with live
 * progress and download speed. The busy check is _running, and _operation is the cancellation
 * source behind both Pause and closing. Closing while work is running cancels the work and sets
 * _closeAfterWork, and the handler awaiting that work closes the window once it ends.
 */
using System.IO;
using System.Threading;
using System.Windows;
using MibeRen.Models;
using MibeRen.Services;
using Microsoft.Win32;

namespace MibeRen;

public partial class InstallWindow : Window
{
    /// <summary>
    /// The config object is changed in place (ClientRoot, LocalVersion), and each change is
    /// persisted through _settings right away.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly ConfigService _settings;
    private readonly FullClientInstaller _installer = new();
    /// <summary>
    /// Each new operation disposes the previous source and replaces it. Pause_Click and OnClosing
    /// cancel whichever one is current.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// The check `_running is { IsCompleted: false }` means "work in progress". It blocks a second
    /// start and turns a close request into a cancellation.
    /// </summary>
    private Task? _running;
    /// <summary>
    /// Set only by OnClosing. Once the running work finishes, its handler closes the window and
    /// skips the optional message boxes.
    /// </summary>
    private bool _closeAfterWork;
    /// <summary>
    /// Lets OnClosing let a close through even if _running is still marked as unfinished. It is set
    /// just before DialogResult or Close.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set only after a successful full install. From then on Start just returns DialogResult true,
    /// and the offer of found clients is skipped.
    /// </summary>
    private bool _complete;

    /// <summary>
    /// Raised after the installer finishes and after a failure report has been recorded.
    /// </summary>
    internal event Action? ReportQueued;

    public InstallWindow(LauncherConfig config, ConfigService settings)
    {
        InitializeComponent();
        _config = config;
        _settings = settings;

        // With an in-place root, the location is fixed, the folder pickers are hidden and no
        // search for existing clients runs.
        var inPlaceRoot = InstalledPaths.InPlaceRoot;
        if (inPlaceRoot is not null)
        {
            // 런처가 들어 있는 폴더에 그대로 게임을 설치한다.
            LocationText.Text = inPlaceRoot;
            BrowseButton.Visibility = Visibility.Collapsed;
            ExistingButton.Visibility = Visibility.Collapsed;
            Description.Text = "런처가 들어 있는 이 폴더에 게임을 설치합니다. 다운로드부터 설치까지 자동으로 진행합니다.";
            NoticeText.Text = "이 폴더를 USB에 담거나 다른 드라이브로 옮겨도, 폴더 안의 MibeRen.exe를 실행하면 그대로 이어서 사용합니다.";
        }
        else
        {
            // If the configured client root already has installer state, it is kept so an
            // unfinished install resumes there. Otherwise the last connected folder is used, or a
            // new suggested root.
            LocationText.Text = File.Exists(FullClientInstaller.StatePath(config.GetClientRoot()))
                ? config.GetClientRoot()
                // 마지막으로 연결한 게임 폴더. 없을 때만 새 위치를 제안한다.
                : ClientInstallationLocation.Load() ?? ClientLocator.SuggestNewRoot();

            // The search starts only once the window is loaded, so the IsVisible check after the
            // search is meaningful.
            Loaded += async (_, _) => await OfferFoundClientsAsync();
        }

        // Hooked here so that closing during work becomes cancel-then-close instead of abandoning
        // the running task.
        Closing += OnClosing;
        RefreshSpace();
    }

    /// <summary>
    /// 이 PC에 이미 설치된 클라이언트가 있으면 연결을 제안한다. 없으면 아무 것도 하지 않는다.
    /// 여러 개면 최대 6개를 드라이브와 함께 나열하고 맨 위 폴더의 연결을 묻는다.
    /// </summary>
    private async Task OfferFoundClientsAsync()
    {
        // 이미 연결된(또는 설치 중인) 폴더면 건드리지 않는다.
        if (File.Exists(FullClientInstaller.StatePath(LocationText.Text)))
            return;

        // The search runs on the thread pool so the window stays responsive. Any exception is
        // treated as finding nothing.
        IReadOnlyList<ClientLocator.Found> found;
        try
        {
            found = await Task.Run(() => ClientLocator.FindAll());
        }
        catch
        {
            return;
        }

        // This is rechecked after the await, because meanwhile the user may have started work,
        // finished an install or closed the window.
        if (found.Count == 0 || _running is { IsCompleted: false } || _complete || !IsVisible)
            return;

        // At most six folders are listed, but the question states the full count. For example,
        // eight found clients give "8개" with six lines.
        var lines = string.Join("\n", found.Take(6).Select(f => $"· {f.Root}  ({f.DriveLabel})"));
        var first = found[0];
        var question = found.Count == 1
            ? "이 PC에서 DorvoTix 게임 폴더를 찾았습니다.\n\n" + lines + "\n\n이 폴더를 연결할까요?"
            : $"이 PC에서 DorvoTix 게임 폴더를 {found.Count}개 찾았습니다.\n\n{lines}\n\n맨 위 폴더를 연결할까요? (다른 폴더는 '기존 게임 폴더 선택'으로 고를 수 있습니다)";

        if (MessageBox.Show(this, question, "DORVOTIX", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        // Only the first result is connected. Any other folder must be picked with the
        // existing-folder button.
        await ConnectExistingAsync(first.Root);
    }

    private void RefreshSpace()
    {
        try
        {
            // Sizes are divided by 1024³, so 53,687,091,200 bytes shows as 50 GB. Required space
            // is rounded up and free space down. A bad or rootless path shows the exception
            // message instead.
            var drive = new DriveInfo(Path.GetPathRoot(LocationText.Text)!);
            var free = drive.AvailableFreeSpace / 1024d / 1024 / 1024;
            var required = _installer.RequiredFreeBytes(LocationText.Text) / 1024d / 1024 / 1024;
            SpaceText.Text = $"설치 중 필요한 여유 공간 약 {Math.Ceiling(required):N0} GB  ·  현재 {Math.Floor(free):N0} GB";
            StatusText.Text = File.Exists(FullClientInstaller.StatePath(LocationText.Text))
                ? "이전에 진행한 설치를 이어서 완료합니다."
                : "설치 후 임시 다운로드 파일은 자동으로 정리됩니다.";
        }
        catch (Exception ex)
        {
            SpaceText.Text = ex.Message;
        }
    }

    private string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };

        if (Directory.Exists(LocationText.Text))
            dialog.InitialDirectory = LocationText.Text;

        // ShowDialog returns a nullable bool, and only true yields a folder.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var selected = PickFolder("게임을 설치할 폴더 또는 드라이브를 선택해 주세요");
        if (selected is null)
            return;

        // 이미 DorvoTix 폴더이거나 설치를 진행 중인 위치가 아니면 전용 하위 폴더를 만든다.
        if (Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar)).Equals("DorvoTix", StringComparison.OrdinalIgnoreCase)
            || File.Exists(FullClientInstaller.StatePath(selected)))
        {
            LocationText.Text = selected;
        }
        else
        {
            LocationText.Text = Path.Combine(selected, "DorvoTix");
        }

        RefreshSpace();
    }

    private async void Existing_Click(object sender, RoutedEventArgs e)
    {
        var selected = PickFolder("기존 DorvoTix 게임 폴더를 선택해 주세요");
        if (selected is null)
            return;

        await ConnectExistingAsync(selected);
    }

    private async Task ConnectExistingAsync(string selected)
    {
        // Ignored while other work runs. The folder must already pass IsInstalled before any
        // button is disabled.
        if (_running is { IsCompleted: false })
            return;

        if (!FullClientInstaller.IsInstalled(selected))
        {
            MessageBox.Show(this,
                "설치가 완료된 게임 폴더를 선택해 주세요. bin64와 Data 폴더가 있어야 합니다.",
                "DORVOTIX");
            return;
        }

        StartButton.IsEnabled = false;
        BrowseButton.IsEnabled = false;
        ExistingButton.IsEnabled = false;
        _operation?.Dispose();
        _operation = new CancellationTokenSource();

        try
        {
            // Stored in _running so OnClosing treats the connect as running work and cancels it
            // rather than closing.
            _running = ConnectAndPlaceAsync();
            await _running;
            _allowClose = true;
            // Setting DialogResult closes the window with success. A failure instead shows the
            // message and leaves the window open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "설치 위치 저장 실패");
        }
        finally
        {
            StartButton.IsEnabled = true;
            BrowseButton.IsEnabled = true;
            ExistingButton.IsEnabled = true;
            // If the user tried to close during the operation, the close is finished here after
            // the buttons are restored.
            if (_closeAfterWork)
            {
                _allowClose = true;
                Close();
            }
        }

        async Task ConnectAndPlaceAsync()
        {
            InstalledPaths.ValidateGameRoot(selected);
            // Checked before the connection is saved. The result decides whether the launcher is
            // copied into the folder.
            var removable = ClientLocator.IsRemovable(selected);
            // This is the only cancellation point, and it comes before anything is saved. A cancel
            // that lands here leaves the connection and config untouched.
            _operation.Token.ThrowIfCancellationRequested();
            // 기존 클라이언트는 다시 복사하지 않고 연결만 저장한다.
            InstalledPaths.Connect(selected, managed: false);
            _config.ClientRoot = selected;
            _settings.Save(_config);

            string? note = null;

            // USB에 담긴 클라이언트라면 런처도 그 안에 넣어, 드라이브 문자가 바뀌어도 그 런처를 그대로 쓰게 한다.
            if (removable && Environment.ProcessPath is { } self)
            {
                try
                {
                    await Task.Run(() => LauncherPlacement.PlaceIntoExisting(selected, self));
                    note = "USB 게임 폴더에 새 런처(MibeRen.exe)를 넣었습니다.\n"
                         + "다른 PC에서는 USB 안의 MibeRen.exe를 실행하면 드라이브 문자가 바뀌어도 그대로 사용합니다."
                         + (note is null ? "" : "\n\n" + note);
                }
                catch (Exception ex)
                {
                    // A placement failure does not undo the connection. It only changes the note
                    // shown to the user.
                    note = "USB 게임 폴더에 런처를 넣지 못했습니다: " + ex.Message
                         + (note is null ? "" : "\n\n" + note);
                }
            }

            // Only shown when there is something to report and no close is pending.
            if (note is not null && !_closeAfterWork)
                MessageBox.Show(this, "게임 폴더가 연결되었습니다.\n\n" + note, "DORVOTIX",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // After completion this button reads "런처로 돌아가기" and simply returns success.
        if (_complete)
        {
            _allowClose = true;
            DialogResult = true;
            return;
        }

        if (_running is { IsCompleted: false })
            return;

        _operation?.Dispose();
        _operation = new CancellationTokenSource();
        // A fresh source each time, so a resume after Pause starts with a token that is not
        // cancelled.
        _running = RunInstallationAsync(_operation.Token);
        await _running;

        if (_closeAfterWork)
        {
            _allowClose = true;
            Close();
        }
    }

    /// <summary>
    /// Failures and pauses are turned into window state by the catch blocks, so callers await it
    /// mainly for completion.
    /// </summary>
    private async Task RunInstallationAsync(CancellationToken cancellation)
    {
        StartButton.IsEnabled = false;
        BrowseButton.IsEnabled = false;
        ExistingButton.IsEnabled = false;
        PauseButton.Visibility = Visibility.Visible;
        PauseButton.IsEnabled = true;

        // Holds the latest download-stage report, or null outside downloading. The 500 ms timer
        // recomputes the speed from it even between progress reports.
        ClientInstallProgress? downloadProgress = null;
        var speed = new DownloadSpeedMeter();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Progress<T> callbacks are posted to the UI thread and can arrive after the install
        // returns. Clearing this in finally stops them from overwriting the final heading.
        var active = true;
        var speedTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        speedTimer.Tick += (_, _) => RefreshSpeed();
        speedTimer.Start();

        try
        {
            // Waits until nothing blocks this folder. A non-null result is a message, which
            // becomes an annotated IOException so the failure report carries a stage and reason
            // code.
            var blocker = await GameProcessGuard.WaitForClearAsync(cancellation, LocationText.Text);
            if (blocker is not null)
            {
                var ex = new IOException(blocker);
                LauncherFailureReport.Annotate(ex, new LauncherFailureReport.Context(
                    Stage: "install_game_guard", RelativePath: "", ExpectedSha256: "",
                    ExpectedBytes: 0, TargetVersion: _installer.Package.Version, ReasonCode: "game_running"));
                throw ex;
            }

            var root = LocationText.Text;
            InstalledPaths.ValidateGameRoot(root);
            // The root is connected as managed and saved to the config before the long install
            // begins.
            InstalledPaths.Connect(root, managed: true);
            _config.ClientRoot = root;
            _settings.Save(_config);

            var installProgress = new Progress<ClientInstallProgress>(value =>
            {
                if (!active)
                    return;

                // Any stage not listed shows the update heading.
                Heading.Text = value.Stage switch
                {
                    "prepare" => "게임 폴더 준비 중",
                    "download" => "게임 다운로드 중",
                    "extract" => "게임 설치 중",
                    "repair_check" or "repair_download" => "설치 파일 자동 복구 중",
                    _ => "최신 업데이트 적용 중",
                };
                Description.Text = "중단해도 저장된 진행 상황에서 이어서 진행합니다.";
                StatusText.Text = value.Message;
                InstallProgress.Value = value.Percentage;

                if (value.Stage == "download")
                {
                    // 첫 값을 바로 평균 속도에 섞지 않고 측정 기준만 잡는다.
                    if (downloadProgress is null)
                        speed.Reset(value.TransferredBytes, clock.Elapsed.TotalSeconds);
                    downloadProgress = value;
                    RefreshSpeed();
                }
                else
                {
                    downloadProgress = null;
                    DetailText.Text = $"{value.Percentage:N0}%";
                }
            });

            await _installer.InstallAsync(root, installProgress, cancellation);
            // Raised here so listeners hear about it before the patch update runs.
            ReportQueued?.Invoke();

            // The updater must not hash the whole client folder again after the installer.
            var finalResult = await new PatchService().UpdateAsync(
                _config,
                new Progress<PatchProgress>(value =>
                {
                    Heading.Text = "최신 업데이트 적용 중";
                    StatusText.Text = value.Message;
                    InstallProgress.Value = value.Percentage;
                    DetailText.Text = $"{value.Percentage:N0}%";
                }),
                cancellation,
                refreshFiles: false);

            // LocalVersion comes from the patch result and is saved before the installer is marked
            // complete.
            _config.LocalVersion = finalResult.Version;
            _settings.Save(_config);

            // Complete runs only after the update and config save succeed, and _complete follows
            // it.
            _installer.Complete(root);
            _complete = true;
            Heading.Text = "설치가 완료되었습니다";
            // A folder-preparation warning, if present, replaces the normal completion text.
            Description.Text = _installer.FolderPreparation?.Warning
                ?? "모든 준비가 끝났습니다. 런처에서 게임을 시작할 수 있습니다.";
            StatusText.Text = "설치 완료 · 최신 버전";
            InstallProgress.Value = 100;
            DetailText.Text = root;
            SpaceText.Text = "다음 실행부터 설치 위치를 다시 선택할 필요가 없습니다.";
            StartButton.Content = "런처로 돌아가기";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Heading.Text = "설치를 일시정지했습니다";
            StatusText.Text = "진행 상황이 저장되었습니다.";
            Description.Text = "이어받기를 누르면 저장된 위치에서 계속 진행합니다.";
            StartButton.Content = "이어받기";
        }
        catch (Exception ex)
        {
            await LauncherFailureReport.RecordAsync(_config.GetClientRoot(), ex, _config.LocalVersion, "client_install");
            ReportQueued?.Invoke();
            Heading.Text = "설치를 완료하지 못했습니다";
            StatusText.Text = ex.Message;
            Description.Text = "문제를 해결한 뒤 다시 시도하면 저장된 진행 상황을 사용합니다.";
            StartButton.Content = "다시 시도";
            // The security assistant is not offered if a close is pending.
            if (SecurityFileBlock.IsBlocked(ex) && !_closeAfterWork)
                await SecurityBlockAssist.OfferAsync(this, LocationText.Text, ex.Message);
        }
        finally
        {
            active = false;
            speedTimer.Stop();
            clock.Stop();
            // The last download line is kept, without the speed.
            if (downloadProgress is not null)
                DetailText.Text = ProgressText(downloadProgress);
            PauseButton.Visibility = Visibility.Collapsed;
            StartButton.IsEnabled = true;
            // After completion the location buttons stay disabled, so the finished root cannot be
            // changed.
            BrowseButton.IsEnabled = !_complete;
            ExistingButton.IsEnabled = !_complete;
        }

        // 내려받기 속도는 0.5초마다 다시 계산한다.
        void RefreshSpeed()
        {
            if (downloadProgress is not { } progress)
                return;
            // Sample returns null while there is too little data, which shows "속도 측정 중". Rates use
            // decimal MB, so 12,500,000 B/s shows as "12.5 MB/s".
            var bytesPerSecond = speed.Sample(progress.TransferredBytes, clock.Elapsed.TotalSeconds);
            DetailText.Text = ProgressText(progress)
                + (bytesPerSecond is { } rate ? $" · {rate / 1_000_000:N1} MB/s" : " · 속도 측정 중");
        }
    }

    /// <summary>
    /// 이 폴더에서 MibeRen.exe를 바로 실행하면 같은 클라이언트로 시작하도록 제자리에 파일을 두고 바탕화면 바로가기를 만든다.
    /// </summary>
    private void InstallShortcut(string root)
    {
        // Throws when the process path is unknown. Copy errors propagate, and only shortcut
        // creation is optional.
        var currentExe = Environment.ProcessPath
            ?? throw new IOException("런처 위치를 확인할 수 없습니다.");
        var launcherExe = FullClientInstaller.Destination(root, "MibeRen.exe");

        // 이미 클라이언트 폴더에서 실행 중이면 자기 자신을 읽어 쓰지 않는다.
        if (!Path.GetFullPath(currentExe).Equals(launcherExe, StringComparison.OrdinalIgnoreCase))
        {
            var incoming = FullClientInstaller.Destination(root, "MibeRen.exe.new");
            // The launcher is copied under a temporary name and then moved into place, so
            // MibeRen.exe is never left half written.
            File.Copy(currentExe, incoming, overwrite: true);
            File.Move(incoming, launcherExe, overwrite: true);

            // Copy the config next to the new executable.
            var rootConfig = FullClientInstaller.Destination(root, "launcher-config.json");
            // The config is copied only together with the executable.
            File.Copy(_settings.ConfigPath, rootConfig, overwrite: true);
        }

        try
        {
            // If the WScript.Shell ProgID is not registered, the shortcut is skipped quietly.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return;

            dynamic shell = Activator.CreateInstance(shellType)!;
            var desktopShortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorvoTix.lnk");
            dynamic link = shell.CreateShortcut(desktopShortcut);
            link.TargetPath = launcherExe;
            link.WorkingDirectory = root;
            // ",0" selects the first icon resource of the executable.
            link.IconLocation = launcherExe + ",0";
            link.Save();
            // The COM objects are released explicitly, on the success path only.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        catch
        {
            // 바로가기는 선택 기능이므로 설치와 게임 실행을 막지 않는다.
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Disabled at once so a second click cannot cancel again. The cancel lands in the pause
        // branch, and Start becomes "이어받기".
        PauseButton.IsEnabled = false;
        _operation?.Cancel();
    }

    /// <summary>
    /// Goes through OnClosing, so a click during work cancels the work first.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            // Handled so the Escape key does nothing more than start the same guarded close.
            Close();
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A close proceeds when it is explicitly allowed or when no work is running. Otherwise it
        // is cancelled, marked as pending and the work is cancelled, and the awaiting handler
        // closes the window later.
        if (_allowClose || _running is not { IsCompleted: false })
            return;

        e.Cancel = true;
        _closeAfterWork = true;
        _operation?.Cancel();
    }

    /// <summary>전송 속도를 제외한 "595.3 GB / 700.1 GB · 85%" 꼴 진행 문자열.</summary>
    internal static string ProgressText(ClientInstallProgress value)
        => $"{value.Current / 1_000_000_000d:N1} GB / {value.Total / 1_000_000_000d:N1} GB · {value.Percentage:N0}%";
}
