using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

internal static class CandidateUiQa
{
    internal static void Run()
    {
        if (!CandidateBuild.Enabled) throw new InvalidOperationException("Development candidate only");
        List<string> checks = new();
        ConfigService service = new();
        var cfg = service.Load();
        // The first failed check throws, so the JSON report is written only when every label has
        // passed.
        void Check(bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            checks.Add(label);
        }
        Check(cfg.ServerHost == "127.0.0.1" && cfg.ErrorReportEndpoint == "" && cfg.PatchBaseUrl == "" && cfg.NewsFeedUrl == "", "candidate endpoints disconnected");
        Check(Path.GetFullPath(cfg.GetClientRoot()).StartsWith(Path.GetFullPath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase), "candidate data stays inside its own folder");
        var main = new MainWindow();
        // The window is never shown, so its Loaded handlers run only through this raised event.
        main.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.FrameworkElement.LoadedEvent, main));
        Button start = (Button)main.FindName("GameStartButton");
        Check(!start.IsEnabled, "game execution disabled");
        Button icon = (Button)main.FindName("OpenDiagnosticsButton");
        // Canvas.GetLeft returns NaN when no left offset is set, and NaN < 60 is false, so this
        // check fails in that case too.
        Check(icon is not null && Canvas.GetLeft(icon) < 60, "diagnostics icon lies in left rail");
        Render(main, "candidate-main-window.png");

        var diagnostics = new DiagnosticsWindow(cfg, false, null);
        Button wer = (Button)diagnostics.FindName("ConfigureCapture");
        Check(!wer.IsEnabled, "WER configuration action disabled");
        CheckBox automatic = (CheckBox)diagnostics.FindName("AutomaticReports");
        int changes = 0;
        diagnostics.ReportPreferenceChanged += () => changes++;
        // IsChecked raises events only on a real change, so the count of 2 holds only if the box
        // starts checked.
        automatic.IsChecked = false;
        Check(!cfg.AutomaticErrorReports, "automatic reporting toggle updates settings");
        automatic.IsChecked = true;
        Check(cfg.AutomaticErrorReports, "automatic reporting can be enabled again");
        Check(changes == 2, "preference changes notify the delivery controller immediately");
        Check(((Button)diagnostics.FindName("ClearRecords")).IsEnabled, "cleanup available while game stopped");
        Render(diagnostics, "candidate-diagnostics-window.png");
        var running = new DiagnosticsWindow(cfg, true, null);
        Check(!((Button)running.FindName("ClearRecords")).IsEnabled, "cleanup disabled while game running");
        diagnostics.Close(); running.Close();
        main.Close();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory,
            "CANDIDATE_UI_QA.json"),
            JsonSerializer.Serialize(new
            {
                completed = true,
                checks,
                networkRequired = true,
                diagnosticsSubmissionAllowed = false,
                gameExecutionAllowed = false
            }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Lays out an unshown window by hand and renders it at 96 DPI, so an 800 by 600 window gives
    /// an 800 by 600 pixel PNG.
    /// </summary>
    private static void Render(System.Windows.Window window, string name)
    {
        var visual = (System.Windows.FrameworkElement)window.Content;
        var size = new System.Windows.Size(window.Width, window.Height);
        visual.Measure(size);
        visual.Arrange(new System.Windows.Rect(size));
        visual.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var drawing = new System.Windows.Media.DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            // The content brush leaves out the window's own background, so the background is
            // painted underneath first.
            ctx.DrawRectangle(window.Background, null, new System.Windows.Rect(size));
            ctx.DrawRectangle(new System.Windows.Media.VisualBrush(visual), null, new System.Windows.Rect(size));
        }
        bitmap.Render(drawing);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var output = File.Create(Path.Combine(AppContext.BaseDirectory, name));
        encoder.Save(output);
    }
}
