/*
 * Works out the install folder and the paths inside it, removes an install, checks the update
 * address and appends to a log. Home is worked out again on each read, so every derived path such
 * as Game, State or Log follows it. A folder stored by Choose wins, then the launcher's own folder
 * if it is installed, then ZENSARIA_HOME, then a folder under local application data.
 */
using System;
using System.IO;

internal static class Paths
{
    public const string Product = "BranoVio Online";
    public const string LauncherName = "VelraTor.exe";
    public const string Client = @"client\ZensaRia.exe";
    public const string Tunnel = @"stunnel\tstunnel.exe";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelraTor";
    public const string Marker = "zensaria.home";

    /// <summary>
    /// Only Choose sets this field; while it is null, Home is resolved again on each read.
    /// </summary>
    private static string chosen;

    /// <summary>
    /// Is true whenever ZENSARIA_HOME is set, whatever folder Home actually resolves to.
    /// </summary>
    public static bool Isolated
    {
        get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZENSARIA_HOME")); }
    }

    public static string Home
    {
        get
        {
            if (chosen != null) return chosen;
            // Đang nằm trong thư mục cài -> dùng ngay đó, bất kể giá trị biến ZENSARIA_HOME.
            var installed = InstalledHere(System.Windows.Forms.Application.ExecutablePath);
            if (installed != null) return installed;
            var requested = Environment.GetEnvironmentVariable("ZENSARIA_HOME");
            // A relative value is resolved against the current working directory.
            if (!string.IsNullOrEmpty(requested)) return Path.GetFullPath(requested);
            return DefaultHome;
        }
    }

    public static string DefaultHome
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelraTor");
        }
    }

    public static void Choose(string folder)
    {
        // Trimming the backslash makes "C:\Games\" and "C:\Games" give the same Home; a drive root
        // keeps it, since a bare "C:" would make every combined path drive-relative.
        var full = Path.GetFullPath(folder);
        chosen = full == Path.GetPathRoot(full) ? full : full.TrimEnd('\\');
    }

    // Một thư mục chỉ được coi là đã cài là của ta khi có VelraTor.exe cùng dấu
    // nhận diện hoặc trạng thái cài đặt.
    public static string InstalledHere(string executable)
    {
        // The running file must carry the launcher name, and its folder must hold the marker or
        // installed.json; otherwise the method returns null.
        if (!string.Equals(Path.GetFileName(executable), LauncherName, StringComparison.OrdinalIgnoreCase)) return null;
        var folder = Path.GetDirectoryName(Path.GetFullPath(executable));
        if (File.Exists(Path.Combine(folder, Marker)) || File.Exists(Path.Combine(folder, "installed.json"))) return folder;
        return null;
    }

    /// <summary>
    /// Deletes the game, staging and cache folders with their contents, then the known state, log
    /// and launcher side files, and leaves any other file in place. The home folder itself is
    /// deleted only when the launcher is removed too and the folder is empty.
    /// </summary>
    public static void RemoveInstall(string home, bool keepLauncher)
    {
        foreach (var folder in new[] { "game", ".staging", "client-cache" })
        {
            var path = Path.Combine(home, folder);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        var leftovers = new System.Collections.Generic.List<string> { "installed.json", "pending.json", "launcher.log", Marker, LauncherName + ".old", LauncherName + ".new" };
        if (!keepLauncher) leftovers.Add(LauncherName);
        foreach (var name in leftovers)
        {
            var path = Path.Combine(home, name);
            if (File.Exists(path)) File.Delete(path);
        }
        if (!keepLauncher && Directory.Exists(home) && Directory.GetFileSystemEntries(home).Length == 0)
            Directory.Delete(home);
    }

    public static string Launcher { get { return Path.Combine(Home, LauncherName); } }
    public static string Game { get { return Path.Combine(Home, "game"); } }
    public static string State { get { return Path.Combine(Home, "installed.json"); } }
    public static string Pending { get { return Path.Combine(Home, "pending.json"); } }
    public static string Staging { get { return Path.Combine(Home, ".staging"); } }
    public static string OldCache { get { return Path.Combine(Home, "client-cache"); } }
    public static string Log { get { return Path.Combine(Home, "launcher.log"); } }

    public static string UpdateUrl
    {
        get
        {
            // Kiểm thử cục bộ được, nhưng chỉ chấp nhận địa chỉ HTTPS hoặc máy cục bộ.
            var value = Environment.GetEnvironmentVariable("ZENSARIA_UPDATE_URL");
            if (string.IsNullOrEmpty(value)) value = "https://zensaria.example/client/";
            if (!value.EndsWith("/")) value += "/";
            var uri = new Uri(value);
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
                throw new InvalidOperationException("Địa chỉ cập nhật phải dùng HTTPS.");
            return value;
        }
    }

    public static string InGame(string relative)
    {
        // Appending the separator stops a sibling folder such as game2 from passing the prefix
        // test. GetFullPath folds ".." before the check, so "../installed.json" resolves to
        // Home\installed.json and throws.
        var root = Path.GetFullPath(Game) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Đường dẫn tệp không hợp lệ.");
        return target;
    }

    /// <summary>
    /// Replaces forward slashes with the system separator and joins the result under Staging.
    /// </summary>
    public static string InStaging(string relative)
    {
        return Path.Combine(Staging, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Compares full paths ignoring case and a trailing backslash, so "C:\a\" matches "c:\A".
    /// </summary>
    public static bool Same(string a, string b)
    {
        return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates Home before appending a line stamped with local time. IO and access errors are
    /// swallowed so that a failed write does not stop the caller.
    /// </summary>
    public static void WriteLog(string message)
    {
        try
        {
            Directory.CreateDirectory(Home);
            File.AppendAllText(Log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch (IOException) { /* Nhật ký không được làm hỏng việc chính. */ }
        catch (UnauthorizedAccessException) { /* Không có quyền ghi nhật ký. */ }
    }
}

/// <summary>
/// Carries only a fixed message and no other data.
/// </summary>
internal sealed class RangeUnsupportedException : Exception
{
    public RangeUnsupportedException() : base("Máy chủ không hỗ trợ tải theo đoạn.") { }
}
