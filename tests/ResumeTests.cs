/*
 * Each test leaves in home what an interrupted sync would leave, such as a staged whole file with
 * pending.json, a .part file or .partN segment files. It then runs Updater.Prepare in this process
 * and checks that the game is complete and which Range requests the server recorded. The Publish
 * helper also points the environment at this home and server, so it must run before the Updater is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// Interrupted syncs are carried on from what they left: a pending apply, a .part file, segment
/// files, and a server that ignores Range.
/// </summary>
public class ResumeTests : IDisposable
{
    readonly UpdateServer server = new UpdateServer();
    readonly string home = Fixture.NewFolder();
    // 17 MiB, so that it is fetched in four segments of 4,456,448 bytes.
    readonly byte[] large = Fixture.Data(17 << 20, 5);
    /// <summary>
    /// The segment size: 17 &lt;&lt; 20 is 17825792 bytes, and 17825792 / 4 = 4456448.
    /// </summary>
    const int Chunk = 4456448;

    public void Dispose()
    {
        server.Dispose();
    }

    Dictionary<string, byte[]> Publish(byte[] data)
    {
        var files = new Dictionary<string, byte[]> { { "data/world.pak", data } };
        server.Publish("1.0.42", files, null);
        Fixture.Use(home, server.Url);
        return files;
    }

    string Staged(string suffix)
    {
        // Files are staged under home/.staging with the same relative path they will have under
        // game.
        var path = Path.Combine(home, ".staging", "data", "world.pak" + suffix);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }

    static void WritePart(string path, byte[] data, int from, int count)
    {
        using (var output = File.Create(path)) output.Write(data, from, count);
    }

    [Fact]
    public void PendingApplyIsFinishedWithoutTheServer()
    {
        var files = Publish(Fixture.Data(3000, 6));
        File.WriteAllBytes(Staged(""), files["data/world.pak"]);
        // A whole staged file plus pending.json is an apply that has not finished yet.
        File.WriteAllText(Path.Combine(home, "pending.json"), Fixture.Manifest("1.0.42", files, null));
        // With the server offline, the apply can only be done from the staged file.
        Fixture.Use(home, Fixture.Offline);

        Assert.Equal(Outcome.Ready, new Updater(null, false, null).Prepare());

        Fixture.AssertGame(home, files);
        Assert.False(File.Exists(Path.Combine(home, "pending.json")));
    }

    [Fact]
    public void PartFileIsResumedFromItsLength()
    {
        var files = Publish(Fixture.Data(3000, 7));
        // 1000 of the 3000 bytes are kept, so the only request expected is the open range
        // bytes=1000-.
        WritePart(Staged(".part"), files["data/world.pak"], 0, 1000);

        new Updater(null, false, null).Prepare();

        Fixture.AssertGame(home, files);
        Assert.Equal(new[] { "files/" + Fixture.Sha(files["data/world.pak"]) + " bytes=1000-" }, server.RequestsFor(files["data/world.pak"]));
    }

    [Fact]
    public void SegmentsAreResumedWhereEachStopped()
    {
        var files = Publish(large);
        // Segment 0 is complete, segment 1 has 100 bytes, and segments 2 and 3 have no file.
        WritePart(Staged(".part0"), large, 0, Chunk);
        WritePart(Staged(".part1"), large, Chunk, 100);

        new Updater(null, false, null).Prepare();

        Fixture.AssertGame(home, files);
        var requests = server.RequestsFor(large);
        // Three requests: the rest of segment 1 and all of segments 2 and 3, with none for segment
        // 0.
        Assert.Equal(3, requests.Length);
        // Segment 1 resumes at 4456448 + 100 = 4456548 and ends at 2 × 4456448 − 1 = 8912895.
        Assert.Contains(requests, r => r.EndsWith("bytes=" + (Chunk + 100) + "-" + (2 * Chunk - 1)));
    }

    [Fact]
    public void ServerIgnoringRangeGetsOneWholeDownload()
    {
        // The server then answers every ranged request with 200 and the whole body.
        server.IgnoreRange = true;
        var files = Publish(large);

        new Updater(null, false, null).Prepare();

        Fixture.AssertGame(home, files);
        // At least one request was sent without a Range header, which is a whole download.
        Assert.Contains(server.RequestsFor(large), r => r == "files/" + Fixture.Sha(large));
        // No .part0 file may be left once the whole file has been taken.
        Assert.False(File.Exists(Staged(".part0")));
    }
}
