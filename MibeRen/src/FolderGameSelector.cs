using System.Windows;
using MibeRen.Models;
using MibeRen.Services;
using Microsoft.Win32;

namespace MibeRen;

/// <summary>Picks a game folder by hand and connects it: an existing game, or the place of a new install.</summary>
internal static class FolderGameSelector
{
    internal static string? Choose(Window owner)
    {
        var dialog = new OpenFolderDialog { Title = "기존 DorvoTix 게임 폴더를 선택해 주세요", Multiselect = false };
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    internal static bool TryConnect(string path, LauncherConfig config)
    {
        try
        {
            InstalledPaths.ValidateGameRoot(path);
            // A finished install is adopted; any other folder becomes the place of a new install.
            InstalledPaths.Connect(path, managed: !FullClientInstaller.IsInstalled(path));
            config.ClientRoot = path;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "게임 연결 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
