using System.Windows;
using MibeRen.Models;
using MibeRen.Services;
using Microsoft.Win32;

namespace MibeRen;

/// <summary>Picks an existing game folder by hand and connects it, as InstallWindow does.</summary>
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
            if (!FullClientInstaller.IsInstalled(path))
                throw new IOException("설치가 완료된 게임 폴더를 선택해 주세요. bin64와 Data 폴더가 있어야 합니다.");
            InstalledPaths.ValidateGameRoot(path);
            InstalledPaths.Connect(path, managed: false);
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
