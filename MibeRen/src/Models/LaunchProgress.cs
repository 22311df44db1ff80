/*
 * A launch status message with an optional percent, formatted into a Korean line showing elapsed
 * time.
 */
namespace MibeRen.Models;

public sealed record LaunchProgress(string Message, double? Percent = null)
{
    /// <summary>
    /// NaN or infinite percents become null and are not shown.
    /// </summary>
    public double? DisplayPercent => Percent is { } value && double.IsFinite(value)
        ? Math.Clamp(value, 0, 100)
        : null;

    public string Detail(TimeSpan elapsed)
    {
        var seconds = Math.Max(0, (int)elapsed.TotalSeconds);
        // From 60 seconds on, minutes are shown with seconds padded to two digits, so 125 s reads
        // 2분 05초.
        var time = seconds >= 60 ? $"{seconds / 60}분 {seconds % 60:00}초 경과" : $"{seconds}초 경과";
        return DisplayPercent is { } percent ? $"{Math.Floor(percent)}% · {time}" : time;
    }
}
