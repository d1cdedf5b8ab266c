/*
 * Each test gets its own UpdateServer on a free loopback port and its own temporary home folder,
 * because xUnit makes a new JobTests instance for every test, and Dispose only stops the server. A
 * test publishes a release, then either runs the built launcher as a separate Mono process through
 * Fixture.Run or builds an Updater in this process after Fixture.Use has set the environment. It
 * then checks the exit code, the files in home and the end of launcher.log. The launcher's own
 * bytes and a longer copy with a different hash stand for the current and the next release's
 * launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// One test for each job the launcher does, run as the program runs: the built launcher under
/// Mono, or the Updater where the job's logic lives there.
/// </summary>
public class JobTests : IDisposable
{
    readonly UpdateServer server = new UpdateServer();
    readonly string home = Fixture.NewFolder();
    /// <summary>
    /// Fixture.Install copies these same bytes into home, so a release published with them names a
    /// launcher whose hash matches the installed copy.
    /// </summary>
    readonly byte[] launcher = File.ReadAllBytes(Fixture.Launcher);
    /// <summary>
    /// Two files, world.pak of 300000 bytes and version.txt of 40 bytes, seeded so each run has the
    /// same content; the play test adds entries to this per-instance dictionary.
    /// </summary>
    readonly Dictionary<string, byte[]> game = Fixture.Game();
    readonly byte[] newer;

    public JobTests()
    {
        // Mono runs a program with bytes appended, so this is a working launcher with another hash.
        newer = launcher.Concat(Encoding.ASCII.GetBytes("1.0.43")).ToArray();
    }

    public void Dispose()
    {
        server.Dispose();
    }

    string InHome(string name)
    {
        return Path.Combine(home, name);
    }

    [Fact]
    public void InstallCopiesTheLauncherIntoHomeAndRestartsIt()
    {
        server.Publish("1.0.42", game, launcher);

        // The launcher runs from its build folder rather than from home, so it has to copy itself
        // in; installed.json only appears once the copy it restarts has synced.
        Assert.Equal(0, Fixture.Run(Fixture.Launcher, home, server.Url, "--yes", "--update-only"));

        Assert.Equal(launcher, File.ReadAllBytes(InHome("VelraTor.exe")));
        Assert.True(File.Exists(InHome("zensaria.home")));
        // Only the restarted, installed launcher syncs the game.
        Assert.Equal("1.0.42", Release.Parse(File.ReadAllText(InHome("installed.json"))).Version);
    }

    [Fact]
    public void InstallFromBundledInstallerTakesLauncherAndGameFromThePayload()
    {
        var setup = Path.Combine(Fixture.NewFolder(), "ZensaRiaSetup.exe");
        // The zip is appended after the launcher's bytes, and its release.json lists the plain
        // launcher's hash.
        Fixture.Bundle(setup, "1.0.42", game);

        // The server is offline, so the restarted launcher can only use the payload that --source
        // names.
        Assert.Equal(0, Fixture.Run(setup, home, Fixture.Offline, "--yes", "--update-only"));

        // The installed launcher must equal the plain launcher, not the bundle with its zip
        // appended.
        Assert.Equal(launcher, File.ReadAllBytes(InHome("VelraTor.exe")));
        Fixture.AssertGame(home, game);
    }

    [Fact]
    public void PlaySyncsStartsTheTunnelAndReturnsTheClientsExitCode()
    {
        // These keys become game/stunnel/tstunnel.exe and game/client/ZensaRia.exe once synced;
        // each is compiled with mcs during the test.
        game["stunnel/tstunnel.exe"] = Fixture.StandIn("Tunnel.cs");
        game["client/ZensaRia.exe"] = Fixture.StandIn("Client.cs");
        server.Publish("1.0.42", game, launcher);

        // The client stand-in exits with 0 only when the tunnel answered on 127.0.0.1:8772, and Play
        // returns 1 when the client never started.
        Assert.Equal(0, Fixture.Run(Fixture.Install(home), home, server.Url));

        Fixture.AssertGame(home, game);
        // Log trims trailing whitespace, so this matches the text of the log's last line.
        Assert.EndsWith("Sẵn sàng bản 1.0.42", Fixture.Log(home));
    }

    [Fact]
    public void UpdateOnlyBringsGameFilesToTheNewRelease()
    {
        var installed = Fixture.Install(home);
        server.Publish("1.0.42", game, launcher);
        // The first run installs 1.0.42, so the second run updates from an existing install.
        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--update-only"));
        // This local dictionary hides the newer field: world.pak gets other bytes (seed 3),
        // version.txt is dropped and extra.bin is added.
        var newer = new Dictionary<string, byte[]> { { "data/world.pak", Fixture.Data(300000, 3) }, { "data/extra.bin", Fixture.Data(50, 4) } };
        server.Publish("1.0.43", newer, launcher);

        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--update-only"));

        Fixture.AssertGame(home, newer);
        // A file that the new release no longer lists must be deleted from game.
        Assert.False(File.Exists(Path.Combine(home, "game", "data", "version.txt")));
        Assert.Equal("1.0.43", Release.Parse(File.ReadAllText(InHome("installed.json"))).Version);
    }

    [Fact]
    public void SelfUpdateReplacesTheLauncherAndRestarts()
    {
        var installed = Fixture.Install(home);
        // The release asks for the newer launcher, whose hash differs from the installed copy.
        server.Publish("1.0.43", game, newer);

        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--update-only"));

        Assert.Equal(newer, File.ReadAllBytes(installed));
        // After the swap no .old copy of the replaced launcher may remain.
        Assert.False(File.Exists(installed + ".old"));
        var log = Fixture.Log(home);
        Assert.Contains("Đã cập nhật trình khởi động lên bản 1.0.43", log);
        Assert.EndsWith("Sẵn sàng bản 1.0.43", log);
    }

    [Fact]
    public void SelfUpdateReplacesWhatAnEarlierFailedUpdateLeft()
    {
        var installed = Fixture.Install(home);
        server.Publish("1.0.43", game, newer);
        // Both leftovers already hold the right bytes; the test only requires that they do not
        // stop the replacement.
        File.WriteAllBytes(installed + ".new", newer);
        File.WriteAllBytes(installed + ".new.part", newer);

        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--update-only"));

        Assert.Equal(newer, File.ReadAllBytes(installed));
    }

    [Fact]
    public void FailedSelfUpdateStillBringsTheGame()
    {
        var installed = Fixture.Install(home);
        server.Publish("1.0.43", game, newer);
        // The manifest still lists newer's hash, but files/<sha> now answers 404, so only the
        // launcher download fails.
        server.Withdraw(newer);

        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--update-only"));

        // The installed launcher stays as it was, while the game is still synced and the exit code
        // is still 0.
        Assert.Equal(launcher, File.ReadAllBytes(installed));
        Fixture.AssertGame(home, game);
    }

    [Fact]
    public void OfflineKeepsTheInstalledRelease()
    {
        Fixture.Use(home, server.Url);
        server.Publish("1.0.42", game, null);
        // This Prepare, with the server online, installs 1.0.42 into home.
        new Updater(null, false, null).Prepare();

        // The same home is now pointed at a port where nothing listens.
        Fixture.Use(home, Fixture.Offline);
        var updater = new Updater(null, false, null);

        Assert.Equal(Outcome.Ready, updater.Prepare());
        Assert.Equal("1.0.42", updater.Version);
        Fixture.AssertGame(home, game);
    }

    [Fact]
    public void OfflineWithNeitherInstallNorPayloadFailsWithOne()
    {
        // Install writes zensaria.home but no installed.json and gives no payload, so nothing can
        // be synced and the exit code is 1.
        Assert.Equal(1, Fixture.Run(Fixture.Install(home), home, Fixture.Offline, "--update-only"));
        Assert.Contains("Không lấy được version.json", Fixture.Log(home));
    }

    [Fact]
    public void ReuseTakesMatchingFilesFromTheOldInstallAndRemovesIt()
    {
        var old = Fixture.NewFolder();
        Directory.CreateDirectory(Path.Combine(old, "game", "data"));
        File.WriteAllBytes(Path.Combine(old, "game", "data", "world.pak"), game["data/world.pak"]);
        // Seed 9 gives bytes whose hash differs from the release's version.txt, while world.pak
        // matches.
        File.WriteAllBytes(Path.Combine(old, "game", "data", "version.txt"), Fixture.Data(40, 9));
        File.WriteAllText(Path.Combine(old, "installed.json"), "{}");
        File.WriteAllBytes(Path.Combine(old, "VelraTor.exe"), launcher);
        Fixture.Use(home, server.Url);
        server.Publish("1.0.42", game, null);

        // The third argument names the old install to reuse.
        new Updater(null, false, old).Prepare();

        Fixture.AssertGame(home, game);
        // No request was made for world.pak, so it came from the old folder; version.txt did not
        // match and was fetched once.
        Assert.Empty(server.RequestsFor(game["data/world.pak"]));
        Assert.Single(server.RequestsFor(game["data/version.txt"]));
        Assert.False(Directory.Exists(old));
    }

    [Fact]
    public void UninstallRemovesTheInstallAndThroughCmdTheLauncherAndHome()
    {
        var installed = Fixture.Install(home);
        server.Publish("1.0.42", game, launcher);
        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--update-only"));

        // Called with the home that the previous run synced into, so game and installed.json
        // exist.
        Assert.Equal(0, Fixture.Run(installed, home, server.Url, "--uninstall", "--yes"));

        Assert.False(Directory.Exists(InHome("game")));
        Assert.False(File.Exists(InHome("installed.json")));
        // cmd.exe waits about two seconds before it deletes the launcher and the empty home.
        for (int wait = 0; wait < 100 && Directory.Exists(home); wait++) Thread.Sleep(100);
        // The poll above waits at most 100 × 100 ms, that is 10 s, for the cmd.exe taken from
        // stubs/bin on PATH to remove home.
        Assert.False(Directory.Exists(home));
    }
}
