/*
 * Adds two preview click handlers to PromoRewardWindow. Both return without doing anything.
 */
namespace MibeRen;

public partial class PromoRewardWindow
{
    private void PreviewNextDay_Click(object sender, System.Windows.RoutedEventArgs e)
    {
    }

    private void PreviewReset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
    }
}
