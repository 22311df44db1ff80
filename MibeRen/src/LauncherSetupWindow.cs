/*
 * Lets the user pick a game folder found on the drives, a folder they browse to, or a new install
 * location, and then places the launcher there, can create shortcuts and can start the placed
 * launcher. On Loaded, the drive scan and the preparation of the new-install path run at the same
 * time, and each updates the controls after its await. Shared flags keep them in step: _userPicked
 * and _spaceVersion stop late background results from overwriting a location the user chose,
 * _pathReady holds back a fresh install until a path exists, and _running blocks closing and a
 * second run while placement is under way. After a successful run, the same button closes the
 * window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MibeRen.Services;

namespace MibeRen;

/// <summary>
/// 게임 설치 위치를 고르는 설치 창.
/// 찾은 게임 폴더나 새 설치 위치에 런처를 넣고, 바로가기를 만들고 런처를 실행할 수 있습니다.
/// </summary>
public sealed class LauncherSetupWindow : Window
{
    /// <summary>
    /// Holds one RadioButton per game folder, with the folder's root path in Tag; ScanAsync,
    /// AddFound and RunAsync read the path back from Tag.
    /// </summary>
    private readonly StackPanel _foundList;
    private readonly TextBlock _scanText;
    /// <summary>
    /// Shares GroupName "target" with every found-folder radio, so checking one choice unchecks the
    /// others and RunAsync sees at most one of them checked.
    /// </summary>
    private readonly RadioButton _newChoice;
    private readonly TextBox _newPath;
    private readonly TextBlock _space;
    private readonly CheckBox _shortcut;
    private readonly CheckBox _launch;
    private readonly TextBlock _status;
    private readonly Button _button;
    /// <summary>
    /// Cancelled when the window closes while no install is running; ScanAsync swallows the
    /// resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _scan = new();
    /// <summary>
    /// Supplied through the internal constructor; both _suggest and _describe are called inside
    /// Task.Run, so they run off the UI thread.
    /// </summary>
    private readonly Func<string> _suggest;
    private readonly Func<string, string> _describe;
    /// <summary>
    /// How long the UI waits for a suggestion or space check before showing fallback text; the
    /// background work itself keeps running.
    /// </summary>
    private static readonly TimeSpan PrepareWait = TimeSpan.FromSeconds(10);
    private const string Checking = "설치 위치 확인 중…";
    private bool _complete;
    private bool _running;
    /// <summary>
    /// Becomes true once a new-install path exists, whether prepared or picked; RunAsync refuses a
    /// fresh install before that.
    /// </summary>
    private bool _pathReady;
    /// <summary>
    /// Set only by SetNewPathAsync; after that, PrepareNewPathAsync no longer writes its
    /// suggestion, and ScanAsync no longer selects a found folder.
    /// </summary>
    private bool _userPicked;
    /// <summary>
    /// Each SetNewPathAsync increments this, and a check writes its note only if the value it
    /// captured is still current. With picks A then B, A's late result carries 1 while the counter
    /// is 2, so it is dropped.
    /// </summary>
    private int _spaceVersion;

    public LauncherSetupWindow()
        : this(ClientLocator.SuggestNewRoot, DescribeSpace)
    {
    }

    internal LauncherSetupWindow(Func<string> suggest, Func<string, string> describe)
    {
        _foundList = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        _scanText = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        _newChoice = new RadioButton { Content = "새로 설치", GroupName = "target", Foreground = Brushes.Gainsboro, Margin = new Thickness(0, 14, 0, 6) };
        _newPath = new TextBox { Padding = new Thickness(8, 6, 8, 6), IsReadOnly = true };
        _space = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        _shortcut = new CheckBox { Content = "바탕화면·시작 메뉴 바로가기 만들기", IsChecked = true, Foreground = Brushes.Gainsboro, Margin = new Thickness(0, 14, 0, 6) };
        _launch = new CheckBox { Content = "설치 후 런처 실행", IsChecked = true, Foreground = Brushes.Gainsboro, Margin = new Thickness(0, 0, 0, 12) };
        _status = new TextBlock { Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap };
        _button = new Button { Content = "설치", Padding = new Thickness(18, 10, 18, 10), HorizontalAlignment = HorizontalAlignment.Right, Width = 120 };

        _suggest = suggest;
        _describe = describe;
        Title = "Moon Aion 설치";
        Width = 700;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(10, 20, 27));
        Foreground = Brushes.Gainsboro;

        var panel = new StackPanel { Margin = new Thickness(35, 10, 35, 25) };
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        panel.Children.Add(new TextBlock { Text = "게임 설치 위치 선택", FontSize = 23 });
        panel.Children.Add(new TextBlock
        {
            Text = "게임 폴더 안에 런처를 넣습니다. C·D·E 드라이브나 USB 어디든 고를 수 있고,\n" +
                   "폴더를 USB에 담아 다른 PC로 옮겨도 그 안의 런처를 실행하면 그대로 이어서 씁니다.",
            Margin = new Thickness(0, 12, 0, 16),
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock { Text = "이 PC에서 찾은 게임", FontSize = 16 });
        panel.Children.Add(_scanText);
        panel.Children.Add(_foundList);
        var browse = new Button { Content = "다른 게임 폴더 직접 선택", Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        browse.Click += (_, _) => PickExisting();
        panel.Children.Add(browse);

        panel.Children.Add(_newChoice);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(_newPath);
        var pick = new Button { Content = "위치 변경", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(pick, 1);
        row.Children.Add(pick);
        pick.Click += (_, _) => PickNew();
        panel.Children.Add(row);
        panel.Children.Add(_space);

        panel.Children.Add(_shortcut);
        panel.Children.Add(_launch);
        panel.Children.Add(_status);
        panel.Children.Add(_button);

        _space.Text = Checking;
        _button.IsEnabled = false;
        // Subscribed before IsChecked is set, so the initial check already applies a shortcut
        // default, though from an empty path; PrepareNewPathAsync applies it again once a path
        // arrives.
        _newChoice.Checked += (_, _) => UpdateShortcutDefault(_newPath.Text);
        _newChoice.IsChecked = true;
        _button.Click += async (_, _) => await RunAsync();
        // A running install cannot be interrupted by closing the window; an idle close stops the
        // drive scan.
        Closing += (_, e) =>
        {
            if (_running) e.Cancel = true;
            else _scan.Cancel();
        };
        // The scan is started first and awaited last, so it runs alongside path preparation
        // instead of delaying the install button.
        Loaded += async (_, _) =>
        {
            var scan = ScanAsync();
            await PrepareNewPathAsync();
            await scan;
        };
        LauncherWindowChrome.Apply(this);
        ShowInTaskbar = true;
    }

    internal string NewPathText => _newPath.Text;
    internal string SpaceText => _space.Text;
    internal bool InstallButtonEnabled => _button.IsEnabled;

    /// <summary>
    /// 창이 뜬 뒤 배경으로 설치 위치와 안내 문구를 준비합니다.
    /// 확인이 늦어져도 설치 버튼은 막지 않고 설치를 시작할 때 다시 확인합니다.
    /// </summary>
    internal async Task PrepareNewPathAsync()
    {
        // Captured before the background work starts, so a user pick that happens in the meantime
        // makes this result stale.
        var version = _spaceVersion;
        var work = Task.Run(() =>
        {
            var path = _suggest();
            return (path, _describe(path));
        });
        // Observes a fault so the exception is not left unobserved when the timeout wins and this
        // task is abandoned.
        work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        string fallback;
        string note;
        // The suggestion is used only if it finished first and without error; both a fault and the
        // 10-second timeout fall back to the installer's default directory.
        if (await Task.WhenAny(work, Task.Delay(PrepareWait)) == work && work.Status == TaskStatus.RanToCompletion)
        {
            (fallback, note) = work.Result;
        }
        else
        {
            fallback = FullClientInstaller.DefaultDirectory;
            note = "설치 위치의 여유 공간을 확인하지 못했습니다. 설치를 시작할 때 다시 확인합니다.";
        }

        // The texts change only when no user pick has happened, but _pathReady and the button are
        // set either way, because a path is now present.
        if (!_userPicked && version == _spaceVersion)
        {
            _newPath.Text = fallback;
            _space.Text = note;
            if (_newChoice.IsChecked == true) UpdateShortcutDefault(fallback);
        }
        _pathReady = true;
        // RunAsync disabled the button while running and re-enables it itself in its finally
        // block.
        if (!_running) _button.IsEnabled = true;
    }

    private async Task ScanAsync()
    {
        _scanText.Text = "C·D·E 등 모든 드라이브와 USB에서 게임 폴더를 찾고 있습니다…";
        try
        {
            var found = await Task.Run(() => ClientLocator.FindAll(_scan.Token));
            // Added unselected so the scan never takes the choice here; the selection is decided
            // below.
            foreach (var f in found) AddFound(f.Root, f.DriveLabel, f.Removable, select: false);
            _scanText.Text = found.Count == 0
                ? "찾은 게임이 없습니다. 다른 위치에 있다면 직접 선택하거나 새로 설치해 주세요."
                : $"{found.Count}개를 찾았습니다. 사용할 게임을 고르세요.";
            // Prefer the folder that holds the running executable. If none matches, select the
            // first one found. A new install folder or a game folder the user picked while the scan
            // ran stays chosen.
            var own = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
            var match = _foundList.Children.OfType<RadioButton>().FirstOrDefault(r => InstalledPaths.Same((string)r.Tag, own))
                        ?? _foundList.Children.OfType<RadioButton>().FirstOrDefault();
            // Only found-folder radios are checked for an existing selection. The default
            // new-install choice therefore does not block this, and checking the match unchecks it
            // through the shared group.
            if (match != null && !_userPicked && !_foundList.Children.OfType<RadioButton>().Any(r => r.IsChecked == true)) match.IsChecked = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) { _scanText.Text = "드라이브 확인 중 오류: " + ex.Message; }
    }

    /// <summary>
    /// A folder already listed (by InstalledPaths.Same) is reused rather than added twice, so
    /// browsing to a scanned folder just selects it when select is true.
    /// </summary>
    private RadioButton AddFound(string root, string label, bool removable, bool select)
    {
        var existing = _foundList.Children.OfType<RadioButton>().FirstOrDefault(r => InstalledPaths.Same((string)r.Tag, root));
        if (existing != null)
        {
            if (select) existing.IsChecked = true;
            return existing;
        }
        var radio = new RadioButton
        {
            GroupName = "target",
            Tag = root,
            Foreground = Brushes.Gainsboro,
            Margin = new Thickness(0, 4, 0, 4),
            Content = new TextBlock { Text = root + "   ·   " + label, TextWrapping = TextWrapping.Wrap }
        };
        // Each found folder applies the shortcut default for its own root when chosen.
        radio.Checked += (_, _) => UpdateShortcutDefault(root);
        _foundList.Children.Add(radio);
        if (select) radio.IsChecked = true;
        return radio;
    }

    private void PickExisting()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Moon Aion 게임 폴더를 선택해 주세요 (bin64, Data, L10N이 있는 폴더)",
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true) return;
        var path = dialog.FolderName;
        // Folders that InstalledPaths.IsClientFolder rejects are refused before anything is added
        // to the list.
        if (!InstalledPaths.IsClientFolder(path))
        {
            MessageBox.Show(this, "bin64, Data, L10N이 있는 게임 폴더를 선택해 주세요.", "MOON AION");
            return;
        }
        var (label, removable) = ClientLocator.LabelFor(path);
        // Normalised to a full path without a trailing separator before it is compared and stored
        // in Tag.
        AddFound(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), label, removable, select: true);
        _scanText.Text = "선택한 게임 폴더를 목록에 추가했습니다.";
    }

    private void PickNew()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "게임을 설치할 드라이브 또는 폴더를 선택해 주세요",
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true) return;
        var picked = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dialog.FolderName));
        // A drive root keeps its separator after trimming, so picking D:\ compares equal to its
        // own root and isRoot is true.
        var isRoot = picked.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(picked)!),
            StringComparison.OrdinalIgnoreCase);
        var pickedName = Path.GetFileName(picked);
        // A non-root folder named MoonAion, or one LauncherPlacement.IsUsableNewFolder accepts, is
        // used as is; anything else gets a MoonAion subfolder, so D:\ becomes D:\MoonAion.
        var path = !isRoot && (pickedName.Equals("MoonAion", StringComparison.OrdinalIgnoreCase) ||
                               LauncherPlacement.IsUsableNewFolder(picked))
            ? picked
            : Path.Combine(picked, "MoonAion");
        // Not awaited: the path, the button and the shortcut default update before the first
        // await, and the space note arrives later.
        _ = SetNewPathAsync(path);
        _newChoice.IsChecked = true;
    }

    /// <summary>
    /// 새로 설치 위치를 정하고 그 드라이브의 남은 공간을 확인합니다.
    /// 사용자가 폴더를 골랐으므로 확인 결과가 늦게 도착하더라도 설명만 보여주며
    /// 설치 위치나 바로가기 기본값을 되돌리지 않습니다.
    /// </summary>
    internal async Task SetNewPathAsync(string path)
    {
        // Incrementing before anything else marks every earlier pending check as stale.
        var version = ++_spaceVersion;
        _userPicked = true;
        _pathReady = true;
        _newPath.Text = path;
        _space.Text = "여유 공간 확인 중…";
        if (!_running) _button.IsEnabled = true;
        if (_newChoice.IsChecked == true) UpdateShortcutDefault(path);

        var work = Task.Run(() => _describe(path));
        work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        var note = await Task.WhenAny(work, Task.Delay(PrepareWait)) == work && work.Status == TaskStatus.RanToCompletion
            ? work.Result
            : "여유 공간을 확인하지 못했습니다. 설치를 시작할 때 다시 확인합니다.";
        // Only the most recent pick may write its note.
        if (version == _spaceVersion) _space.Text = note;
    }

    /// <summary>
    /// Builds the drive label with free space floored to whole GB, plus the installer's estimate
    /// rounded up. For example, 12.7 GB free and 40.2 GB needed show as 12 GB and 41 GB. A failed
    /// estimate only drops that part, while any other failure returns the exception message as the
    /// text.
    /// </summary>
    internal static string DescribeSpace(string path)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            string required = "";
            try
            {
                var needed = new FullClientInstaller().RequiredFreeBytes(path);
                required = $" · 설치 중 필요한 공간 약 {Math.Ceiling(needed / 1024d / 1024 / 1024):N0} GB" +
                           "(끝나면 임시 파일은 정리됩니다)";
            }
            catch
            {
            }
            return $"{ClientLocator.DriveLabel(drive)} · 여유 공간 {Math.Floor(drive.AvailableFreeSpace / 1024d / 1024 / 1024):N0} GB" +
                   required;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private void UpdateShortcutDefault(string path)
    {
        // Shortcuts default to on, and to off when ClientLocator.IsRemovable reports the path as
        // removable.
        _shortcut.IsChecked = !ClientLocator.IsRemovable(path);
    }

    private async Task RunAsync()
    {
        // After success the button reads 완료, and pressing it again only closes the window.
        if (_complete)
        {
            Close();
            return;
        }
        if (_running) return;
        var chosen = _foundList.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
        var fresh = _newChoice.IsChecked == true;
        if (chosen == null && !fresh)
        {
            _status.Text = "사용할 게임 폴더를 고르거나 새로 설치를 선택해 주세요.";
            return;
        }
        // Only a fresh install depends on the prepared path; a found folder's path comes from its
        // Tag.
        if (fresh && !_pathReady)
        {
            _status.Text = "설치 위치를 확인하고 있습니다. 잠시 뒤 다시 눌러 주세요.";
            return;
        }

        // All control values are read here on the UI thread, because the Task.Run lambdas below
        // only see these copies.
        var folder = fresh ? _newPath.Text : (string)chosen!.Tag;
        var shortcut = _shortcut.IsChecked == true;
        var launch = _launch.IsChecked == true;
        var self = Environment.ProcessPath ?? throw new IOException("설치 파일 위치를 확인할 수 없습니다.");
        _running = true;
        _button.IsEnabled = false;
        _status.Text = "게임 폴더에 런처를 넣고 있습니다.";
        try
        {
            var target = await Task.Run(() => fresh
                ? LauncherPlacement.PlaceIntoNew(folder, self)
                : LauncherPlacement.PlaceIntoExisting(folder, self));
            // The placed launcher's folder serves both as the shortcut target root and as the
            // working directory for launching.
            var root = Path.GetDirectoryName(target)!;

            string? warning = null;
            if (shortcut)
            {
                try
                {
                    // A shortcut failure is not fatal: it becomes a warning in the status text,
                    // and the install still counts as complete.
                    await Task.Run(() => LauncherInstaller.MigrateShortcuts(root,
                        Path.Combine(LauncherInstaller.DefaultRoot, "MibeRen.exe"), null));
                }
                catch (Exception ex)
                {
                    warning = "바로가기는 만들지 못했습니다: " + ex.Message;
                }
            }
            // Marked complete before launching, so an exception from Process.Start still leaves
            // the button reading 완료 instead of offering a retry.
            _complete = true;
            _button.Content = "완료";
            _status.Text = (fresh ? "준비가 끝났습니다. 런처에서 게임 다운로드를 시작합니다.\n" : "준비가 끝났습니다.\n") +
                           "런처 위치: " + target + (warning == null ? "" : "\n" + warning);
            if (launch)
            {
                var psi = new ProcessStartInfo(target)
                {
                    UseShellExecute = false,
                    WorkingDirectory = root
                };
                Process.Start(psi)?.Dispose();
                // Cleared before Close, because the Closing handler cancels the close while
                // _running is true.
                _running = false;
                Close();
            }
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            // A failure after placement keeps 완료 since the launcher already exists; a failure
            // before it offers 다시 시도.
            _button.Content = _complete ? "완료" : "다시 시도";
        }
        finally
        {
            // The button is re-enabled on every path. After a failure before placement it reads
            // 다시 시도, and once the launcher is placed it closes the window.
            _running = false;
            _button.IsEnabled = true;
        }
    }
}
