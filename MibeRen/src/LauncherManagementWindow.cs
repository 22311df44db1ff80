/*
 * Builds, in code, a dialog that shows the linked game folder and offers three actions: connect or
 * continue an install, run a full file check and repair, and remove game files the launcher
 * installed itself. The window does none of this work. Each button only raises ConnectRequested,
 * RepairRequested or RemoveRequested, so the owner must subscribe before showing it. What each
 * button says and whether it is enabled comes from InstalledPaths, read once when the window is
 * built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen;

public sealed class LauncherManagementWindow : Window
{
    public event Action? ConnectRequested;
    public event Action? RepairRequested;
    public event Action? RemoveRequested;

    public LauncherManagementWindow(LauncherConfig config)
    {
        Title = "설치 관리"; Width = 660; Height = 410; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x0C, 0x17, 0x1E)); Foreground = Brushes.Gainsboro;
        var root = new StackPanel { Margin = new Thickness(30) }; Content = root;
        root.Children.Add(new TextBlock { Text = "게임 설치 관리", FontSize = 24, Margin = new Thickness(0,0,0,18) });
        // A null profile means no game is linked, which shows the placeholder text and disables
        // repair and remove.
        var profile = InstalledPaths.Load();
        root.Children.Add(new TextBlock { Text = profile is null ? "연결된 게임이 없습니다." : profile.GameRoot, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "기존 게임을 연결하면 필요한 변경 파일만 받습니다.\n전체 검사는 손상되거나 빠진 파일만 복구합니다.", Margin = new Thickness(0,14,0,18), TextWrapping = TextWrapping.Wrap });
        // In portable mode the connect button and the uninstall note use the in-folder wording.
        var portable = InstalledPaths.IsInPlace;
        if (portable)
            root.Children.Add(new TextBlock { Text = "이 런처는 들어 있는 게임 폴더를 그대로 사용합니다. 폴더를 USB나 다른 드라이브로 옮겨도 폴더 안의 MibeRen.exe를 실행하면 됩니다.", Margin = new Thickness(0,0,0,12), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray });
        // Enabled from CanPrepareUnavailableGame on InPlaceRoot alone, so this works whether or
        // not a profile exists.
        var connect = new Button { Content = portable ? "이 폴더에 게임 설치 이어서 하기" : "기존 게임 연결 / 새 게임 설치", Padding = new Thickness(12), Margin = new Thickness(0,0,0,10), IsEnabled = InstalledPaths.CanPrepareUnavailableGame(InstalledPaths.InPlaceRoot) }; connect.Click += (_, _) => ConnectRequested?.Invoke(); root.Children.Add(connect);
        var repair = new Button { Content = "전체 파일 검사 및 복구", Padding = new Thickness(12), IsEnabled = profile is not null }; repair.Click += (_, _) => RepairRequested?.Invoke(); root.Children.Add(repair);
        // With no profile the null-conditional gives null, which is not equal to "NewManaged", so
        // the button stays disabled.
        var remove = new Button { Content = "런처가 새로 설치한 게임 파일 제거", Padding = new Thickness(10), Margin = new Thickness(0,10,0,0), IsEnabled = profile?.Origin == "NewManaged" }; remove.Click += (_, _) => RemoveRequested?.Invoke(); root.Children.Add(remove);
        root.Children.Add(new TextBlock { Text = portable ? "런처 제거: 게임 폴더의 MibeRen.exe와 .miberen 폴더를 지우면 됩니다. 게임 파일은 그대로입니다." : "런처 제거: Windows 설치된 앱 → Moon Aion. 게임과 설정은 보존됩니다.", Margin = new Thickness(0,16,0,0), FontSize = 11, TextWrapping = TextWrapping.Wrap });
        LauncherWindowChrome.Apply(this);
    }
}
