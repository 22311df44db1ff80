/*
 * Shows feed entries as a paged list whose current page, counts and navigation flags are kept by
 * an UpdateHistory instance. The constructor sizes the window to the screen and adds one numbered
 * button per page. Each navigation handler moves the page with GoTo and then calls RefreshPage,
 * which rebinds the list and restyles the buttons. Clicking an entry opens it in a modal
 * NoticeWindow, and Enter closes this window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen;

public partial class UpdateHistoryWindow : Window
{
    private readonly UpdateHistory _history;

    public UpdateHistoryWindow(IEnumerable<LauncherFeedItem> entries)
    {
        InitializeComponent();
        _history = new UpdateHistory(entries);
        var workArea = SystemParameters.WorkArea;
        // Clamped to 420–804 and kept 24 px inside the work area when possible: a 1000 px width
        // gives 976, capped to 804; a 400 px width gives 376, raised to 420.
        Width = Math.Min(804, Math.Max(420, workArea.Width - 24));
        Height = Math.Min(874, Math.Max(360, workArea.Height - 24));
        // Page buttons are built only here, so PageCount is read once; RefreshPage restyles them
        // but never adds or removes any.
        for (var i = 0; i < _history.PageCount; i++)
        {
            var button = new Button
            {
                Content = (i + 1).ToString(),
                Tag = i,
                Style = (Style)FindResource("HistoryButton")
            };
            AutomationProperties.SetName(button, $"{i + 1}페이지");
            button.Click += Page_Click;
            PageButtons.Children.Add(button);
        }
        RefreshPage();
        Loaded += (_, _) => CloseButton.Focus();
    }

    private void RefreshPage()
    {
        // ToArray builds the rows once per refresh.
        HistoryList.ItemsSource = _history.Entries.Select(item => new HistoryRow(
            item,
            UpdateHistory.Summary(item))).ToArray();
        EmptyText.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PreviousButton.IsEnabled = _history.HasPrevious;
        NextButton.IsEnabled = _history.HasNext;
        PageText.Text = $"{_history.PageIndex + 1} / {_history.PageCount} 페이지 · 최근 {_history.Count}개";
        foreach (Button button in PageButtons.Children)
        {
            // Tag holds the index set in the constructor, so exactly the button matching PageIndex
            // is styled as selected.
            var selected = (int)button.Tag == _history.PageIndex;
            button.Background = new SolidColorBrush(selected
                ? Color.FromRgb(49, 81, 73)
                : Color.FromRgb(18, 35, 42));
            button.Foreground = new SolidColorBrush(selected
                ? Color.FromRgb(220, 229, 228)
                : Color.FromRgb(143, 170, 167));
            button.BorderBrush = new SolidColorBrush(selected
                ? Color.FromRgb(113, 149, 143)
                : Color.FromRgb(53, 77, 81));
            // The empty string clears the status left on a button that was selected before.
            AutomationProperties.SetItemStatus(button, selected ? "현재 페이지" : "");
        }
        // Brings each newly shown page back to its first entry.
        HistoryScroll.ScrollToTop();
    }

    private void Page_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int index })
        {
            _history.GoTo(index);
            RefreshPage();
        }
    }

    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        // Whether this can run is set by RefreshPage through HasPrevious.
        _history.GoTo(_history.PageIndex - 1);
        RefreshPage();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        _history.GoTo(_history.PageIndex + 1);
        RefreshPage();
    }

    private void HistoryItem_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is a LauncherFeedItem open a notice; others are ignored.
        if (sender is FrameworkElement { Tag: LauncherFeedItem item })
        {
            new NoticeWindow(item) { Owner = this }.ShowDialog();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so Enter closes the window even when a focused child would
        // otherwise handle the key.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Close();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so the check avoids calling it otherwise.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private sealed record HistoryRow(LauncherFeedItem Item, string Summary);
}
