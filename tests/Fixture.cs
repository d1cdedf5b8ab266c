using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Tests change ZENSARIA_HOME and ZENSARIA_UPDATE_URL of this process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Update server for the tests: serves version.json and files/&lt;sha256&gt; from memory on a
/// loopback port, answers Range requests with 206 unless IgnoreRange is set, and records each
/// request as "path" or "path bytes=a-b".
/// </summary>
sealed class UpdateServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, byte[]> content = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();
    public readonly string Url = "http://127.0.0.1:" + Fixture.FreePort() + "/";
    public bool IgnoreRange;

    public UpdateServer()
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Publish(string version, Dictionary<string, byte[]> files, byte[] launcher)
    {
        lock (content)
        {
            foreach (var file in files) content["files/" + Fixture.Sha(file.Value)] = file.Value;
            if (launcher != null) content["files/" + Fixture.Sha(launcher)] = launcher;
            content["version.json"] = Encoding.UTF8.GetBytes(Fixture.Manifest(version, files, launcher));
        }
    }

    /// <summary>
    /// Stops serving data while the manifest still lists it.
    /// </summary>
    public void Withdraw(byte[] data)
    {
        lock (content) content.Remove("files/" + Fixture.Sha(data));
    }

    public string[] RequestsFor(byte[] data)
    {
        lock (Requests) return Requests.Where(r => r.StartsWith("files/" + Fixture.Sha(data))).ToArray();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
        }
    }

    void Answer(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            var range = context.Request.Headers["Range"];
            lock (Requests) Requests.Add(range == null ? path : path + " " + range);
            byte[] body;
            lock (content) content.TryGetValue(path, out body);
            var response = context.Response;
            if (body == null) { response.StatusCode = 404; response.Close(); return; }
            long from = 0, to = body.Length - 1;
            if (range != null && !IgnoreRange)
            {
                var bounds = range.Substring("bytes=".Length).Split('-');
                from = long.Parse(bounds[0]);
                if (from >= body.Length) { response.StatusCode = 416; response.Close(); return; }
                if (bounds[1].Length > 0) to = Math.Min(to, long.Parse(bounds[1]));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + body.Length);
            }
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(body, (int)from, (int)(to - from + 1));
            response.Close();
        }
        catch (Exception) { /* The launcher may drop a connection, as after a failed segment. */ }
    }

    public void Dispose()
    {
        listener.Close();
    }
}

static class Fixture
{
    // CodeBase, not Location: the runner may load a shadow copy from a folder of its own.
    public static readonly string Launcher = new Uri(typeof(Release).Assembly.CodeBase).LocalPath;
    public static readonly string Root = FindRoot();
    /// <summary>
    /// A loopback address where nothing listens: the update server is offline.
    /// </summary>
    public static readonly string Offline = "http://127.0.0.1:" + FreePort() + "/";

    static string FindRoot()
    {
        var folder = Path.GetDirectoryName(Launcher);
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zensaria-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Sha(byte[] data)
    {
        using (var hasher = SHA256.Create()) return BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    public static byte[] Data(int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    public static Dictionary<string, byte[]> Game()
    {
        return new Dictionary<string, byte[]> { { "data/world.pak", Data(300000, 1) }, { "data/version.txt", Data(40, 2) } };
    }

    public static string Manifest(string version, Dictionary<string, byte[]> files, byte[] launcher)
    {
        var release = new Release { Version = version };
        foreach (var file in files) release.Files.Add(new ReleaseFile { Path = file.Key, Sha256 = Sha(file.Value), Size = file.Value.Length });
        if (launcher != null) { release.LauncherSha256 = Sha(launcher); release.LauncherSize = launcher.Length; }
        return release.ToJson();
    }

    /// <summary>
    /// Points the updater in this process at a home folder and an update server.
    /// </summary>
    public static void Use(string home, string url)
    {
        Environment.SetEnvironmentVariable("ZENSARIA_HOME", home);
        Environment.SetEnvironmentVariable("ZENSARIA_UPDATE_URL", url);
    }

    /// <summary>
    /// Places the built launcher in home as an installed launcher, as Setup leaves it.
    /// </summary>
    public static string Install(string home)
    {
        var installed = Path.Combine(home, "VelraTor.exe");
        File.Copy(Launcher, installed, true);
        File.WriteAllText(Path.Combine(home, "zensaria.home"), "1.0.42");
        return installed;
    }

    /// <summary>
    /// Writes a bundled installer: the launcher with a zip of release.json, game/&lt;path&gt; and
    /// launcher/ZensaRiaOnline.exe appended.
    /// </summary>
    public static void Bundle(string path, string version, Dictionary<string, byte[]> files)
    {
        var launcher = File.ReadAllBytes(Launcher);
        using (var output = File.Create(path))
        {
            output.Write(launcher, 0, launcher.Length);
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                Add(zip, "release.json", Encoding.UTF8.GetBytes(Manifest(version, files, launcher)));
                Add(zip, "launcher/ZensaRiaOnline.exe", launcher);
                foreach (var file in files) Add(zip, "game/" + file.Key, file.Value);
            }
        }
    }

    static void Add(ZipArchive zip, string name, byte[] data)
    {
        using (var stream = zip.CreateEntry(name).Open()) stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Compiles a stand-in from stubs/ with mcs and returns the program.
    /// </summary>
    public static byte[] StandIn(string source)
    {
        var output = Path.Combine(NewFolder(), Path.ChangeExtension(source, ".exe"));
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", "-nologo -out:\"" + output + "\" \"" + Path.Combine(Root, "stubs", source) + "\"") { UseShellExecute = false }))
        {
            mcs.WaitForExit();
            Assert.Equal(0, mcs.ExitCode);
        }
        return File.ReadAllBytes(output);
    }

    /// <summary>
    /// Runs a launcher under Mono as the program runs, with its home and update server set and
    /// the cmd.exe stand-in on PATH, and returns its exit code.
    /// </summary>
    public static int Run(string launcher, string home, string url, params string[] args)
    {
        var start = new ProcessStartInfo("mono", "\"" + launcher + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        start.EnvironmentVariables["ZENSARIA_HOME"] = home;
        start.EnvironmentVariables["ZENSARIA_UPDATE_URL"] = url;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var process = Process.Start(start))
        {
            Assert.True(process.WaitForExit(180000), "the launcher did not exit");
            return process.ExitCode;
        }
    }

    public static string Log(string home)
    {
        return File.ReadAllText(Path.Combine(home, "launcher.log")).TrimEnd();
    }

    public static void AssertGame(string home, Dictionary<string, byte[]> files)
    {
        foreach (var file in files) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(home, "game", file.Key)));
    }
}
