using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MibeRen.Services;

/// <summary>
/// 게임 폴더 연결(설치 프로파일)의 단일 진실 원천이다.
///
/// 연결은 %LocalAppData%\DorvoTix\Launcher\installation-v2.json 하나에만 있고,
/// 실행 위치(AppContext.BaseDirectory)는 경로 판별의 기준일 뿐이다.
///
/// In-place 모드: 런처가 게임 폴더 최상위에서 실행되고 그 폴더에 게임 파일이
/// 있거나, 그 폴더에 상태 폴더(.miberen\placement.json)가 있으면,
/// 상태가 게임 폴더의 .miberen 아래에 놓인다.
/// 게임 폴더가 이동·복사되어도 상태가 함께 따라가도록 하기 위한 장치다.
/// IsolatedStateRoot 가 설정되어 있으면 in-place 탐지를 하지 않고 그 폴더를 상태 폴더로 쓴다.
/// </summary>
public sealed record InstallationProfile(int Schema, string InstallationId, string GameRoot, string Origin);

public static class InstalledPaths
{
    internal const string InPlaceStateName = ".miberen";
    internal const string PlacementName = "placement.json";
    // 연결이 아니라 "들어 있는 폴더" 방식임을 설치 연결 기록에 드러내는 출처 값.
    internal const string InPlaceOrigin = "InPlace";
    // 탐지 캐시 — 키는 런처 폴더(비대소문자), 값은 그 폴더의 in-place 게임 루트(null = 없음).
    // 런처 폴더가 바뀌면 다시 탐지한다.
    private static string? _inPlaceKey;
    private static string? _inPlaceValue;
    private static readonly object InPlaceGate = new();

    // in-place 프로파일의 고정 연결 ID. 32자리 hex(Guid "N" 형식).
    private const string InPlaceId = "6d6f6f6e696e706c6163650000000001";

    // 실행 파일 위치(또는 AppRootOverride)를 정규화한 런처 폴더.
    public static string AppRoot => Path.TrimEndingDirectorySeparator(Path.GetFullPath(
        AppRootOverride ?? AppContext.BaseDirectory));

    internal static string? AppRootOverride { get; set; }

    internal static string? IsolatedStateRoot { get; set; }

    public static string? InPlaceRoot
    {
        get
        {
            // An isolated state root or a candidate build turns off in-place mode. StateRoot then
            // falls back to the isolated folder or LocalAppData.
            if (IsolatedStateRoot is not null || CandidateBuild.Enabled) return null;
            var appRoot = AppRoot;
            lock (InPlaceGate)
            {
                // Detection reads the disk, so the result is cached per launcher folder, and a
                // null result is cached too. The key is stored only after the value, so a throwing
                // detection leaves the old entry in place.
                if (!string.Equals(_inPlaceKey, appRoot, StringComparison.OrdinalIgnoreCase))
                {
                    _inPlaceValue = DetectInPlaceRootFor(appRoot);
                    _inPlaceKey = appRoot;
                }
                return _inPlaceValue;
            }
        }
    }

    public static bool IsInPlace => InPlaceRoot is not null;

    public static string StateRoot
        => IsolatedStateRoot
           ?? (InPlaceRoot is { } gameRoot ? Path.Combine(gameRoot, InPlaceStateName)
           : Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
               "DorvoTix", "Launcher"));

    private static string ProfilePath => Path.Combine(StateRoot, "installation-v2.json");

    internal static bool Same(string a, string b)
        => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    internal static bool IsDriveRoot(string path)
        => path.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path)!), StringComparison.OrdinalIgnoreCase);

    // A drive root, other than the system drive, that itself holds a client install.
    internal static bool IsClientDriveRoot(string path)
    {
        try
        {
            // If there is no system root, the empty string never matches, so every drive counts as
            // non-system.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            return IsDriveRoot(path)
                   && !string.Equals(Path.GetPathRoot(path), systemRoot, StringComparison.OrdinalIgnoreCase)
                   && IsClientFolder(path);
        }
        catch { return false; }
    }

    // Client files plus the L10N folder make a directory a usable game root.
    public static bool IsClientFolder(string path)
    {
        try
        {
            return FullClientInstaller.HasClientFiles(path)
                   && Directory.Exists(Path.Combine(path, "L10N"));
        }
        catch { return false; }
    }

    internal static bool HasPlacement(string path)
    {
        try { return File.Exists(Path.Combine(path, InPlaceStateName, PlacementName)); }
        catch { return false; }
    }

    internal static bool IsInPlaceFolder(string path) => IsClientFolder(path) || HasPlacement(path);

    // 명시적인 로컬 게임 폴더를 in-place 게임 루트로 판별한다.
    internal static string? DetectInPlaceRootFor(string applicationRoot)
    {
        try
        {
            // Relative paths and UNC paths (those starting with \\) are never in-place, so their
            // state stays under LocalAppData.
            if (!Path.IsPathFullyQualified(applicationRoot) || applicationRoot.StartsWith("\\\\"))
                return null;

            var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationRoot));
            if (!IsInPlaceFolder(app)) return null;
            LauncherUpdateProtocol.RequireRegularPath(app);
            foreach (var dangerous in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                         Environment.GetFolderPath(Environment.SpecialFolder.System),
                         Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                     })
            {
                // GetFolderPath returns an empty string when a folder is unavailable. Passing that
                // to Same would throw, and the catch would then turn off in-place mode completely.
                if (dangerous.Length > 0 && Same(app, dangerous)) return null;
            }

            return app;
        }
        catch
        {
            return null;
        }
    }

    public static string Root(string path)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\") || path.Contains(".."))
            throw new IOException("로컬 드라이브 안의 전용 폴더를 선택해 주세요.");

        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        if (IsDriveRoot(path))
        {
            var appInPlace = InPlaceRoot;
            // 드라이브 루트는 이 런처의 in-place 루트이거나, 시스템 드라이브가 아니면서
            // 게임 파일이 들어 있는 경우에만 허용한다.
            if ((appInPlace is null || !Same(appInPlace, path))
                && !IsClientDriveRoot(path))
                throw new IOException("드라이브 전체를 선택할 수 없습니다. 게임이 들어 있는 폴더를 선택해 주세요.");
        }

        LauncherUpdateProtocol.RequireRegularPath(path);

        return path;
    }

    public static void ValidateGameRoot(string path)
        => ValidateGameRootFor(path, AppRoot);

    internal static void ValidateGameRootFor(string path, string applicationRoot)
    {
        // Appending the separator keeps D:\Game from counting as being inside D:\GameData.
        static bool Inside(string child, string parent)
            => child.Equals(parent, StringComparison.OrdinalIgnoreCase) || child.StartsWith(
                Path.EndsInDirectorySeparator(parent) ? parent
                    : parent + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);

        path = Root(path);
        foreach (var dangerous in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                     Environment.GetFolderPath(Environment.SpecialFolder.System),
                     Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                 })
        {
            if (path.Equals(dangerous, StringComparison.OrdinalIgnoreCase))
                throw new IOException("시스템 또는 사용자 폴더 전체를 선택할 수 없습니다.");
        }

        var adoptedInPlace = InPlaceRoot;
        // The in-place folder is also the launcher folder, so the separation check below would
        // always reject it. It is skipped only when the path, the in-place root and the launcher
        // folder are all the same folder.
        if (adoptedInPlace is not null && Same(adoptedInPlace, path) && Same(adoptedInPlace, applicationRoot))
            return;

        applicationRoot = Root(applicationRoot);
        // The game folder must not equal, contain or sit inside the launcher folder or the state
        // folder. For example, with the launcher at C:\Games\Moon, choosing C:\Games is rejected.
        if (Inside(path, applicationRoot) || Inside(applicationRoot, path)
            || Inside(path, StateRoot) || Inside(StateRoot, path))
            throw new IOException("게임은 런처 및 설정 폴더와 분리된 폴더를 선택해 주세요.");
    }

    internal static bool IsInPlaceJob(string gameRoot, string target)
    {
        try
        {
            if (!Path.IsPathFullyQualified(gameRoot) || gameRoot.StartsWith("\\\\")
                || gameRoot.Contains(".."))
                return false;

            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            var parent = Path.GetDirectoryName(Path.GetFullPath(target));
            // The target must sit directly inside the game root, not in a subfolder.
            if (parent is null || !Same(root, parent) || !IsInPlaceFolder(root))
                return false;

            LauncherUpdateProtocol.RequireRegularPath(root);
            return true;
        }
        catch { return false; }
    }

    public static InstallationProfile? Load() => LoadFor(AppRoot);

    internal static InstallationProfile? LoadFor(string applicationRoot)
    {
        var appInPlace = InPlaceRoot;
        // 이 런처가 들어 있는 바로 그 폴더에 대해서만 in-place 프로파일을 합성한다.
        if (appInPlace is not null && Same(appInPlace, applicationRoot))
            return new InstallationProfile(2, InPlaceId, appInPlace, InPlaceOrigin);

        if (!File.Exists(ProfilePath)) return null;
        LauncherUpdateProtocol.RequireRegularPath(ProfilePath);
        var profile = JsonSerializer.Deserialize<InstallationProfile>(File.ReadAllText(ProfilePath));
        // Only the two stored origins are accepted, so an "InPlace" record read from disk is
        // rejected. A malformed record throws instead of returning null, so it never looks like
        // "not connected".
        if (profile is null || profile.Schema != 2
            || !Guid.TryParseExact(profile.InstallationId, "N", out _)
            || profile.Origin is not ("ExistingAdopted" or "NewManaged"))
            throw new IOException("게임 연결 기록을 확인할 수 없습니다.");

        // The stored root is checked again against the current launcher folder, because either one
        // may have moved since it was written.
        ValidateGameRootFor(profile.GameRoot, applicationRoot);
        return profile;
    }

    public static void Connect(string path, bool managed)
    {
        var appInPlace = InPlaceRoot;
        // In in-place mode nothing is written, and only the containing folder is accepted.
        if (appInPlace is not null)
        {
            if (!Same(appInPlace, path))
                throw new IOException("이 런처는 들어 있는 게임 폴더만 사용합니다. 다른 폴더의 게임은 그 폴더 안의 런처로 실행해 주세요.");

            ValidateGameRoot(appInPlace);
            // A managed (new) install may start from an empty folder. Adopting an existing folder
            // needs the game files already there.
            if (!managed && !IsClientFolder(appInPlace))
                throw new IOException("bin64, Data, L10N이 있는 게임 폴더를 선택해 주세요.");
            return;
        }

        ValidateGameRoot(path);
        path = Root(path);
        if (!managed && (!FullClientInstaller.HasClientFiles(path) ||
                         !Directory.Exists(Path.Combine(path, "L10N"))))
            throw new IOException("bin64, Data, L10N이 있는 게임 폴더를 선택해 주세요.");

        // Reconnecting the same root (ignoring case) keeps its ID and origin. Any other root gets
        // a new ID, and so does a stored record that no longer loads, which this one replaces.
        InstallationProfile? current;
        try { current = Load(); }
        catch { current = null; }
        var profile = new InstallationProfile(
            2, current?.GameRoot.Equals(path, StringComparison.OrdinalIgnoreCase) == true
                ? current.InstallationId
                : Guid.NewGuid().ToString("N"),
            path, current?.GameRoot.Equals(path, StringComparison.OrdinalIgnoreCase) == true
                ? current.Origin
                : managed ? "NewManaged" : "ExistingAdopted");
        Directory.CreateDirectory(StateRoot);
        ResumableDownload.WriteJson(ProfilePath, profile);
    }

    /// <summary>
    /// Another game folder can be chosen or a new install started unless this launcher sits in a
    /// game folder that already holds a finished install.
    /// </summary>
    internal static bool CanPrepareUnavailableGame(string? root) => !IsInPlace || !FullClientInstaller.IsInstalled(root);

    public static FileStream Lease(string root)
    {
        root = Root(root);
        var state = FullClientInstaller.Destination(root, ".moon-patch");
        Directory.CreateDirectory(state);
        // FileShare.None means a second Lease on the same root fails until the returned stream is
        // disposed. The caller owns the lock.
        return new FileStream(Path.Combine(state, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None);
    }
}
