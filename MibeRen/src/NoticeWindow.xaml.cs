/*
 * Shows one launcher feed item in a dialog, or, when completed is set, a fixed update-finished
 * heading and body in place of the item's category, title and text. Empty date and version lines
 * are hidden, and stock placeholder bodies, including UpdateNoticeService.DetailsHint, become a
 * generic prompt. The window is sized to fit the screen work area and can be closed with Escape or
 * the close button, or dragged by its header.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen;

public partial class NoticeWindow : Window
{
    public NoticeWindow(LauncherFeedItem item, bool completed = false)
    {
        InitializeComponent();
        Title = "NOVA AION · " + item.Title;
        CategoryText.Text = completed ? "업데이트 완료" : item.Category;
        HeadingText.Text = completed ? "업데이트가 완료되었습니다" : item.Title;
        DateText.Text = item.Date;
        DateText.Visibility = string.IsNullOrWhiteSpace(item.Date) ? Visibility.Collapsed : Visibility.Visible;
        VersionText.Text = string.IsNullOrWhiteSpace(item.Version) ? "" : "VERSION " + item.Version;
        VersionText.Visibility = string.IsNullOrWhiteSpace(item.Version) ? Visibility.Collapsed : Visibility.Visible;

        // Trimming first lets the placeholder comparisons below match text that has surrounding
        // whitespace.
        var content = item.Content.Trim();
        BodyText.Text = completed
            ? "최신 패치가 적용되었습니다. 확인을 누르면 게임이 시작됩니다."
            : string.IsNullOrWhiteSpace(content)
                || content == "디스코드 참조"
                || content == "디스코드 확인"
                || content == UpdateNoticeService.DetailsHint
                  ? "새로운 소식과 변경 사항을 확인해 주세요."
                  : content;

        var work = SystemParameters.WorkArea;
        // Width stays between 300 and 560. A 1000-wide work area gives 560, and a 250-wide one
        // still gives 300.
        Width = Math.Min(560, Math.Max(300, work.Width - 24));
        MaxHeight = Math.Max(280, work.Height - 24);
        // The scroll region leaves 230 pixels for the header and buttons but never drops below 60.
        NoticeScroll.MaxHeight = Math.Max(
            60,
            MaxHeight - 230);

        Loaded += (_, _) => ConfirmButton.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        e.Handled = true;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a Button are left to the button, so dragging the header does not
        // swallow its clicks.
        if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is Button)
            return;

        DragMove();
    }
}
