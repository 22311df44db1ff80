/*
 * Shows the launcher settings dialog with two checkboxes, seeded from the motion argument and
 * config.AutomaticErrorReports. Only Save writes the choices back, straight into the passed config
 * object, and exposes the video choice through MotionEnabled. Setting DialogResult then closes a
 * window opened with ShowDialog and returns true. If the dialog is closed any other way, config is
 * left untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MibeRen.Models;

namespace MibeRen;

public sealed class LauncherSettingsWindow : Window
{
    /// <summary>
    /// Stays false unless Save is clicked, so callers should read it only after ShowDialog returns
    /// true.
    /// </summary>
    public bool MotionEnabled { get; private set; }
    public LauncherSettingsWindow(LauncherConfig config, bool motion)
    {
        Title = "런처 설정"; Width = 620; Height = 340; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x0C, 0x17, 0x1E)); Foreground = Brushes.Gainsboro;
        var panel = new StackPanel { Margin = new Thickness(30) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = "런처 설정", FontSize = 24, Margin = new Thickness(0,0,0,22) });
        // Seeded from the motion argument rather than config.BackgroundMotion, which Save later
        // overwrites.
        var video = new CheckBox { Content = "배경 영상 재생 (소리 없음)", IsChecked = motion, Margin = new Thickness(0,0,0,18), Foreground = Brushes.Gainsboro };
        panel.Children.Add(video);
        var reports = new CheckBox { Content = "작은 오류 보고 자동 전송", IsChecked = config.AutomaticErrorReports, Foreground = Brushes.Gainsboro };
        panel.Children.Add(reports);
        panel.Children.Add(new TextBlock { Text = "원본 오류 파일은 최근 2개를 보관하며, 운영자가 요청한 경우에만 전송합니다.\n게임 실행 중에는 배경 영상을 일시정지합니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,18,0,18), FontSize = 12 });
        var save = new Button { Content = "저장", Padding = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Right, Width = 100 };
        // IsChecked is bool?, so the comparison with true turns null into false.
        save.Click += (_, _) => { MotionEnabled = video.IsChecked == true; config.AutomaticErrorReports = reports.IsChecked == true; config.BackgroundMotion = MotionEnabled; DialogResult = true; };
        panel.Children.Add(save);
        LauncherWindowChrome.Apply(this);
    }
}
