/*
 * Parses command-line switches into options that can be rebuilt as an argument string, and reads
 * or writes a JSON release list with a version, an optional launcher hash and size, and a files
 * array. Release.Parse throws InvalidDataException at the first bad field, so any Release it
 * returns holds only lowercase 64-digit hashes, non-negative sizes and paths that differ ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class Options
{
    public bool Uninstall, Yes, UpdateOnly, NoSelfUpdate;
    public string Source, Dir, Reuse;

    /// <summary>
    /// Unknown switches are skipped, and a repeated switch keeps its last value. A value switch
    /// given as the final argument has nothing after it, so its field stays null.
    /// </summary>
    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--uninstall": options.Uninstall = true; break;
                case "--yes": options.Yes = true; break;
                case "--update-only": options.UpdateOnly = true; break;
                case "--no-self-update": options.NoSelfUpdate = true; break;
                // Reading the value with ++index moves the loop past it, so "--source --yes" sets
                // Source to "--yes" instead of setting Yes.
                case "--source": if (index + 1 < args.Length) options.Source = args[++index]; break;
                case "--dir": if (index + 1 < args.Length) options.Dir = args[++index]; break;
                case "--reuse":
                    if (index + 1 < args.Length) options.Reuse = args[++index];
                    break;
            }
        }
        return options;
    }

    /// <summary>
    /// Dir and Uninstall are not written out, and noSelfUpdate adds its switch even when the parsed
    /// options lack it.
    /// </summary>
    public string ToArguments(bool noSelfUpdate)
    {
        var parts = new List<string>();
        if (Yes) parts.Add("--yes");
        if (UpdateOnly) parts.Add("--update-only");
        if (noSelfUpdate || NoSelfUpdate) parts.Add("--no-self-update");
        // Dấu \ cuối trước dấu ngoặc kép sẽ làm Windows đọc dư dấu ngoặc → bỏ đi.
        if (!string.IsNullOrEmpty(Source)) parts.Add("--source \"" + Source.TrimEnd('\\') + "\"");
        if (!string.IsNullOrEmpty(Reuse)) parts.Add("--reuse \"" + Reuse.TrimEnd('\\') + "\"");
        return string.Join(" ", parts.ToArray());
    }
}

internal sealed class ReleaseFile
{
    public string Path, Sha256;
    public long Size;
}

internal sealed class Release
{
    public readonly List<ReleaseFile> Files = new List<ReleaseFile>();
    public string Version;
    public string LauncherSha256;
    public long LauncherSize;

    /// <summary>
    /// Each slash-separated segment must begin with a letter, digit, underscore or hyphen. A
    /// leading slash, backslashes, drive colons, empty segments and segments starting with a dot,
    /// such as "..", all fail to match.
    /// </summary>
    private static readonly Regex SafePath = new Regex(@"\A[A-Za-z0-9_\-][A-Za-z0-9_.\-]*(/[A-Za-z0-9_\-][A-Za-z0-9_.\-]*)*\z");
    private static readonly Regex Sha = new Regex(@"\A[0-9a-f]{64}\z");

    private static JavaScriptSerializer Json()
    {
        // Raises the serializer's length limit to 16 MiB of JSON text so that long file lists can
        // be read and written.
        return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }

    public static Release Parse(string text)
    {
        var root = Json().DeserializeObject(text) as Dictionary<string, object>;
        if (root == null) throw Invalid();

        var release = new Release();
        release.Version = root.ContainsKey("version") ? root["version"] as string : null;
        System.Version parsed;
        // System.Version needs at least two numeric parts, so "1.4" passes while "1" or "1.4-beta"
        // throws.
        if (release.Version == null || !System.Version.TryParse(release.Version, out parsed)) throw Invalid();

        object launcherValue;
        // A missing or null launcher block leaves LauncherSha256 null, and ToJson then writes no
        // block.
        if (root.TryGetValue("launcher", out launcherValue) && launcherValue != null)
        {
            var launcher = launcherValue as Dictionary<string, object>;
            if (launcher == null) throw Invalid();
            release.LauncherSha256 = CheckSha(launcher);
            release.LauncherSize = CheckSize(launcher);
        }

        object filesValue;
        if (!root.TryGetValue("files", out filesValue) || !(filesValue is object[])) throw Invalid();

        // Duplicates are compared ignoring case, the same way Find compares, so "Data/a.bin" and
        // "data/A.bin" cannot both be listed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in (object[])filesValue)
        {
            var entry = item as Dictionary<string, object>;
            if (entry == null || !entry.ContainsKey("path")) throw Invalid();

            var path = entry["path"] as string;
            if (path == null || !SafePath.IsMatch(path) || !seen.Add(path)) throw Invalid();

            release.Files.Add(new ReleaseFile { Path = path, Sha256 = CheckSha(entry), Size = CheckSize(entry) });
        }
        // An empty files array is refused as well.
        if (release.Files.Count == 0) throw Invalid();
        return release;
    }

    private static string CheckSha(Dictionary<string, object> entry)
    {
        var value = entry.ContainsKey("sha256") ? entry["sha256"] as string : null;
        if (value == null || !Sha.IsMatch(value)) throw Invalid();
        return value;
    }

    private static long CheckSize(Dictionary<string, object> entry)
    {
        if (!entry.ContainsKey("size")) throw Invalid();
        // Whole JSON numbers convert directly, and a fractional value is rounded instead of
        // refused. A numeric string also converts, but a non-numeric string throws FormatException
        // instead of InvalidDataException.
        var value = Convert.ToInt64(entry["size"]);
        if (value < 0) throw Invalid();
        return value;
    }

    private static Exception Invalid()
    {
        return new System.IO.InvalidDataException("Thông tin phiên bản không hợp lệ.");
    }

    public string ToJson()
    {
        var entries = new List<object>();
        foreach (var file in Files)
        {
            entries.Add(new Dictionary<string, object>
            {
                { "path", file.Path }, { "sha256", file.Sha256 }, { "size", file.Size }
            });
        }
        var root = new Dictionary<string, object>
        {
            { "version", Version }, { "files", entries }
        };
        if (LauncherSha256 != null)
            root["launcher"] = new Dictionary<string, object> { { "sha256", LauncherSha256 }, { "size", LauncherSize } };
        return Json().Serialize(root);
    }

    /// <summary>
    /// Does a linear search ignoring case and returns null when the path is not listed.
    /// </summary>
    public ReleaseFile Find(string path)
    {
        foreach (var file in Files) if (string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)) return file;
        return null;
    }

    /// <summary>
    /// Adds up every size; for example, 100 and 250 give 350.
    /// </summary>
    public long TotalSize()
    {
        long total = 0;
        foreach (var file in Files) total += file.Size;
        return total;
    }
}
