/*
 * Tests call Release.Parse, Options.Parse and Paths directly in this process, building the JSON by
 * string concatenation so that each case changes one field. Paths reads ZENSARIA_HOME and
 * ZENSARIA_UPDATE_URL, so those tests set them first through Fixture.Use. The last test runs a
 * real UpdateServer to show that a download is checked by its hash and not only by its length.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Xunit;

/// <summary>
/// The rules the jobs rest on: what a release list may hold, how switches are read and handed on,
/// which paths and update addresses are allowed, and that a corrupt download is refused.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// 64 lowercase hex digits, the form of a SHA-256 hex string that Release.Parse accepts.
    /// </summary>
    static readonly string Hash = new string('a', 64);

    static string Entry(string path, string sha, string size)
    {
        // size goes in without quotes, so "-1" becomes a negative JSON number.
        return "{\"path\":\"" + path + "\",\"sha256\":\"" + sha + "\",\"size\":" + size + "}";
    }

    /// <summary>
    /// Each row breaks one rule of a valid entry: a single-part version, a suffixed version, an
    /// uppercase or short hash, a negative size, and paths that climb out, are absolute, hold a
    /// backslash (the JSON text is data\\a.bin), carry a drive letter, have an empty segment or
    /// start with a dot.
    /// </summary>
    [Theory]
    [InlineData("1", "data/a.bin", "", "1")]
    [InlineData("1.4-beta", "data/a.bin", "", "1")]
    [InlineData("1.4", "data/a.bin", "A", "1")]
    [InlineData("1.4", "data/a.bin", "short", "1")]
    [InlineData("1.4", "data/a.bin", "", "-1")]
    [InlineData("1.4", "../installed.json", "", "1")]
    [InlineData("1.4", "/etc/passwd", "", "1")]
    [InlineData("1.4", "data\\\\a.bin", "", "1")]
    [InlineData("1.4", "C:a.bin", "", "1")]
    [InlineData("1.4", "data//a.bin", "", "1")]
    [InlineData("1.4", ".hidden", "", "1")]
    public void ReleaseParseRefusesBadFields(string version, string path, string sha, string size)
    {
        // "" stands for the valid hash, "A" for the same hash in uppercase, and any other value is
        // used as written.
        sha = sha == "" ? Hash : sha == "A" ? Hash.ToUpperInvariant() : sha;
        var text = "{\"version\":\"" + version + "\",\"files\":[" + Entry(path, sha, size) + "]}";
        Assert.Throws<InvalidDataException>(() => Release.Parse(text));
    }

    [Fact]
    public void ReleaseParseRefusesDuplicateOrNoFilesAndBadLauncher()
    {
        var file = Entry("data/a.bin", Hash, "1");
        // The two paths differ only in case and still count as duplicates.
        Assert.Throws<InvalidDataException>(() => Release.Parse("{\"version\":\"1.4\",\"files\":[" + file + "," + Entry("Data/A.bin", Hash, "2") + "]}"));
        Assert.Throws<InvalidDataException>(() => Release.Parse("{\"version\":\"1.4\",\"files\":[]}"));
        Assert.Throws<InvalidDataException>(() => Release.Parse("{\"version\":\"1.4\"}"));
        // A launcher object with a hash but no size is refused, while "launcher":null means no
        // launcher.
        Assert.Throws<InvalidDataException>(() => Release.Parse("{\"version\":\"1.4\",\"launcher\":{\"sha256\":\"" + Hash + "\"},\"files\":[" + file + "]}"));
        var release = Release.Parse("{\"version\":\"1.4\",\"launcher\":null,\"files\":[" + file + "]}");
        Assert.Null(release.LauncherSha256);
        // ToJson output parses back to the same hash.
        Assert.Equal(Release.Parse(release.ToJson()).Files[0].Sha256, Hash);
    }

    [Fact]
    public void OptionsParseReadsValuesAndToArgumentsHandsOnTheRunsSwitches()
    {
        // --source takes the next word, "--yes", as its value, so Yes stays false; the second
        // --reuse wins and --bogus is ignored.
        var options = Options.Parse(new[] { "--dir", "/games", "--uninstall", "--source", "--yes", "--reuse", "old", "--reuse", "C:\\Old\\", "--bogus", "--update-only" });
        Assert.True(options.Uninstall && options.UpdateOnly);
        Assert.False(options.Yes);
        Assert.Equal("--yes", options.Source);
        Assert.Equal("/games", options.Dir);
        // The handed-on arguments drop --dir and --uninstall, add --no-self-update when passed
        // true, and lose the trailing backslash of the reuse folder.
        Assert.Equal("--update-only --no-self-update --source \"--yes\" --reuse \"C:\\Old\"", options.ToArguments(true));
        // --dir with no following value leaves Dir null.
        Assert.Null(Options.Parse(new[] { "--dir" }).Dir);
        Assert.Equal("--yes --no-self-update", Options.Parse(new[] { "--yes", "--no-self-update" }).ToArguments(false));
    }

    [Fact]
    public void InGameRefusesPathsThatLeaveTheGameFolder()
    {
        Fixture.Use(Fixture.NewFolder(), Fixture.Offline);
        Assert.Equal(Path.Combine(Paths.Game, "data", "a.bin"), Paths.InGame("data/a.bin"));
        Assert.Throws<InvalidDataException>(() => Paths.InGame("../installed.json"));
        // A sibling folder whose name begins with "game" is refused as well.
        Assert.Throws<InvalidDataException>(() => Paths.InGame("../game2/a.bin"));
        Assert.Throws<InvalidDataException>(() => Paths.InGame("/etc/passwd"));
    }

    [Fact]
    public void UpdateUrlTakesHttpsOrLoopbackOnly()
    {
        var home = Fixture.NewFolder();
        Fixture.Use(home, "http://127.0.0.1:8790");
        // A URL without a trailing slash gets one.
        Assert.Equal("http://127.0.0.1:8790/", Paths.UpdateUrl);
        Fixture.Use(home, "https://mirror.example/client/");
        Assert.Equal("https://mirror.example/client/", Paths.UpdateUrl);
        Fixture.Use(home, "http://mirror.example/client/");
        // Plain http is refused when the host is not loopback.
        Assert.Throws<InvalidOperationException>(() => Paths.UpdateUrl);
        Fixture.Use(home, null);
        // With the variable unset, the default address is https.
        Assert.StartsWith("https://", Paths.UpdateUrl);
    }

    [Fact]
    public void DownloadWhoseHashDoesNotMatchIsRefusedAndFetchedAgain()
    {
        using (var server = new UpdateServer())
        {
            var home = Fixture.NewFolder();
            var data = Fixture.Data(2000, 8);
            var files = new Dictionary<string, byte[]> { { "a.bin", data } };
            server.Publish("1.0.42", files, null);
            Fixture.Use(home, server.Url);
            // A kept .part with wrong bytes: the resumed file is whole in length but not in hash.
            var part = Path.Combine(home, ".staging", "a.bin.part");
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            // 1000 zero bytes resume to a length of 2000 with the wrong hash, so the expected
            // requests are bytes=1000- and then one whole fetch.
            File.WriteAllBytes(part, new byte[1000]);

            new Updater(null, false, null).Prepare();

            Fixture.AssertGame(home, files);
            var sha = "files/" + Fixture.Sha(data);
            Assert.Equal(new[] { sha + " bytes=1000-", sha }, server.RequestsFor(data));
        }
    }
}
