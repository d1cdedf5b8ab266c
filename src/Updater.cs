/*
 * Prepares the game install and reports progress. It first removes leftover files and finishes any
 * interrupted apply. It then reads the online release list, replacing the launcher if its hash
 * differs; if the list can't be fetched, it falls back to the installed release or the bundled
 * zip's release. Sync works out which files changed and fills a staging folder from the best
 * available source: an already-staged copy, an old cache or previous install, the bundled zip, or
 * a download. It then records a pending marker and Apply moves the staged files into the game
 * folder. The shared counters done and total carry progress across every step, including parallel
 * segment tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class Updater
{
    /// <summary>
    /// Size of every copy and hash buffer (1 MiB); each parallel segment task allocates its own.
    /// </summary>
    const int Buffer = 1 << 20;
    /// <summary>
    /// Number of parallel ranges for a large file, and also the number of segment files that
    /// DeleteSegments clears.
    /// </summary>
    const int Streams = 4;
    const long SegmentMin = 8L << 20;
    /// <summary>
    /// Appended with UTC ticks to files that are locked and can't be deleted; CleanOldFiles removes
    /// anything matching "*.old-*" on a later run.
    /// </summary>
    const string OldSuffix = ".old-";
    readonly string source;
    /// <summary>
    /// Earlier install folder to take files from, or null when empty or when Paths.Same reports it
    /// is Paths.Home itself.
    /// </summary>
    readonly string reuse;
    readonly bool selfUpdate;
    /// <summary>
    /// Byte progress. Parallel segment tasks update done through Interlocked in Advance, while the
    /// main thread assigns it directly between files and retries.
    /// </summary>
    long done, total;
    /// <summary>
    /// TickCount of the last delivered progress callback, used to throttle unforced reports.
    /// </summary>
    int lastReport;
    /// <summary>
    /// Serializes Report calls from segment tasks so the throttle check and the callback don't
    /// interleave.
    /// </summary>
    readonly object reportLock = new object();
    /// <summary>
    /// Text sent with the throttled reports from Advance; Sync sets it per run.
    /// </summary>
    string phase = "";

    /// <summary>
    /// Receives (text, bytes done, bytes total); during segmented downloads it is invoked from
    /// worker threads.
    /// </summary>
    public Action<string, long, long> Progress;
    /// <summary>
    /// Volatile so worker tasks see it; copy, hash and retry loops check it and throw
    /// OperationCanceledException.
    /// </summary>
    public volatile bool Cancelled;
    /// <summary>
    /// Set only when Prepare reaches Ready.
    /// </summary>
    public string Version;

    public Updater(string source, bool selfUpdate, string reuse)
    {
        this.source = source;
        // For example, an empty argument or one naming Paths.Home gives null, so nothing is reused
        // or deleted from it.
        this.reuse = !string.IsNullOrEmpty(reuse) && !Paths.Same(reuse, Paths.Home) ? reuse : null;
        this.selfUpdate = selfUpdate;
    }

    /// <summary>
    /// Cleanup and any pending apply run before the network check so the state read afterwards is
    /// settled. Restart is returned right after a launcher swap, before any game file is synced.
    /// Throws only when no online, installed or bundled release is usable.
    /// </summary>
    public Outcome Prepare()
    {
        RemoveOldLauncher();
        CleanOldFiles();
        var installed = LoadState();
        if (File.Exists(Paths.Pending))
        {
            // The pending marker is written only after every needed file is staged, so this just
            // completes the moves. Files already moved are absent from staging and are skipped by
            // Apply.
            Apply(Release.Parse(File.ReadAllText(Paths.Pending)), installed);
            installed = LoadState();
        }

        Release target = null;
        string error = null;
        try
        {
            Report("Đang kiểm tra bản cập nhật…", 0, 0, true);
            target = FetchManifest();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Paths.WriteLog("Không lấy được version.json: " + ex.Message);
        }

        // A launcher that can't be replaced now is logged and the current one goes on with the game.
        try
        {
            if (target != null && selfUpdate && target.LauncherSha256 != null && UpdateLauncher(target))
                return Outcome.Restart;
        }
        catch (IOException ex) { Paths.WriteLog("Chưa cập nhật được trình khởi động: " + ex.Message); }
        catch (UnauthorizedAccessException ex) { Paths.WriteLog("Chưa cập nhật được trình khởi động: " + ex.Message); }

        if (target == null)
        {
            // Offline fallback. The installed release is kept only if every file exists with the
            // listed size; hashes are not checked here.
            target = installed != null && Present(installed) ? installed : PayloadRelease();
            if (target == null)
                throw new InvalidOperationException(
                    "Không tải được dữ liệu trò chơi. Kiểm tra Internet rồi mở lại.\n\n" + error);
        }

        // Sync runs when there is no state, when the version or any hash differs, or when a file
        // is missing or has the wrong size.
        if (installed == null || !Same(installed, target) || !Present(target))
            Sync(target, installed);

        Version = target.Version;
        RemoveOldCache();
        RemovePreviousInstall();
        Paths.WriteLog("Sẵn sàng bản " + target.Version);
        return Outcome.Ready;
    }

    /// <summary>
    /// Missing or unparsable state (InvalidDataException) yields null, which is treated as a fresh
    /// install; other errors propagate.
    /// </summary>
    static Release LoadState()
    {
        try
        {
            return File.Exists(Paths.State) ? Release.Parse(File.ReadAllText(Paths.State)) : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a sibling .tmp and then swaps it in, so a crash never leaves half-written JSON at
    /// path. The text is UTF-8 without a BOM.
    /// </summary>
    static void WriteAtomic(string path, string text)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Matches version, file count and each path's hash, so the order of files does not matter.
    /// </summary>
    static bool Same(Release a, Release b)
    {
        if (a.Version != b.Version || a.Files.Count != b.Files.Count) return false;
        foreach (var file in b.Files)
        {
            var other = a.Find(file.Path);
            if (other == null || other.Sha256 != file.Sha256) return false;
        }
        return true;
    }

    static bool Present(Release release)
    {
        foreach (var file in release.Files)
        {
            var info = new FileInfo(Paths.InGame(file.Path));
            if (!info.Exists || info.Length != file.Size) return false;
        }
        return true;
    }

    /// <summary>
    /// AutomaticDecompression is off so byte counts and ranges refer to the raw stored file.
    /// ReadWriteTimeout bounds each read at 30 s.
    /// </summary>
    static HttpWebRequest Request(string url, int timeout)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout = timeout;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "VelraTor/" + BuildInfo.Version;
        request.AutomaticDecompression = DecompressionMethods.None;
        return request;
    }

    static Release FetchManifest()
    {
        // The no-cache header asks intermediaries for a fresh manifest; the connection and
        // response timeout is 10 s.
        var request = Request(Paths.UpdateUrl + "version.json", 10000);
        request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            return Release.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Only acts when the running executable is the launcher at Paths.Launcher and its hash
    /// differs. The new copy is downloaded to .new first, so a failed download leaves the current
    /// launcher untouched. The running file is then renamed to .old and the new one takes its name.
    /// </summary>
    bool UpdateLauncher(Release target)
    {
        var running = Application.ExecutablePath;
        if (!Paths.Same(running, Paths.Launcher) || Hash(running) == target.LauncherSha256) return false;

        Report("Đang cập nhật trình khởi động…", 0, target.LauncherSize, true);
        var staged = Paths.Launcher + ".new";
        // Progress counts launcher bytes only.
        total = target.LauncherSize;
        done = 0;
        Download(target.LauncherSha256, target.LauncherSize, staged);

        var old = Paths.Launcher + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(running, old);
        File.Move(staged, Paths.Launcher);
        Paths.WriteLog("Đã cập nhật trình khởi động lên bản " + target.Version);
        return true;
    }

    /// <summary>
    /// The previous launcher process may still be exiting, so deletion is tried up to 10 times 300
    /// ms apart (about 3 s) and then given up silently.
    /// </summary>
    static void RemoveOldLauncher()
    {
        var old = Paths.Launcher + ".old";
        for (int i = 0; i < 10 && File.Exists(old); i++)
        {
            try { File.Delete(old); }
            catch (IOException) { Thread.Sleep(300); }
            catch (UnauthorizedAccessException) { Thread.Sleep(300); }
        }
    }

    /// <summary>
    /// Files are addressed by hash under files/. Sizes of 16 MiB (16,777,216 bytes) or more use
    /// parallel ranges. Up to 5 attempts are made, waiting 1.5, 3, 4.5 and 6 s between them, and
    /// done is reset to baseDone each time so bytes aren't counted twice. When the server rejects
    /// ranges, segment files are deleted and attempt restarts at 1 in single-stream mode. A
    /// cancellation from Copy is not caught and propagates.
    /// </summary>
    void Download(string sha, long size, string destination)
    {
        var part = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        long baseDone = done;
        bool segmented = size >= 16L << 20;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (segmented) DownloadSegmented(sha, size, destination, baseDone);
                else DownloadOnce(sha, size, part, baseDone);
                // Reached only after length and hash checks passed, so destination never holds
                // unverified data; a copy left there by an earlier run is replaced.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(part, destination);
                return;
            }
            catch (RangeUnsupportedException) { DeleteSegments(destination); segmented = false; done = baseDone; attempt = 0; continue; }
            catch (WebException ex) { if (attempt >= 5) throw new IOException("Tải dữ liệu thất bại: " + ex.Message, ex); }
            catch (IOException) { if (attempt >= 5) throw; }
            if (Cancelled) throw new OperationCanceledException();
            done = baseDone;
            Thread.Sleep(1500 * attempt);
        }
    }

    /// <summary>
    /// Resumes an existing .part with a Range from its length; a part as long as size or longer is
    /// dropped, since no range is left to ask for. If the server answers with a full response
    /// instead of 206, the part is rewritten from scratch.
    /// </summary>
    void DownloadOnce(string sha, long size, string part, long start)
    {
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (existing >= size) { File.Delete(part); existing = 0; }

        var request = Request(Paths.UpdateUrl + "files/" + sha, 30000);
        if (existing > 0) request.AddRange(existing);
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var hasher = SHA256.Create())
        {
            bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            var buffer = new byte[Buffer];
            // The kept bytes are hashed first so the final hash covers the whole file, and done
            // includes them.
            if (resumed)
            {
                using (var reader = File.OpenRead(part))
                    for (int read; (read = reader.Read(buffer, 0, buffer.Length)) > 0;)
                        hasher.TransformBlock(buffer, 0, read, null, 0);
                done = start + existing;
            }

            using (var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write))
            using (var input = response.GetResponseStream())
                Copy(input, output, hasher, buffer);

            hasher.TransformFinalBlock(buffer, 0, 0);
            // On a mismatch the part is deleted so the next attempt starts fresh; the IOException
            // is what makes Download retry.
            if (new FileInfo(part).Length != size || Hex(hasher.Hash) != sha)
            {
                File.Delete(part);
                throw new IOException("Tệp tải về bị lỗi, đang thử lại.");
            }
        }
    }

    /// <summary>
    /// Cancellation is checked after every read, and each block is written, hashed and counted in
    /// that order.
    /// </summary>
    void Copy(Stream input, Stream output, HashAlgorithm hasher, byte[] buffer)
    {
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (Cancelled) throw new OperationCanceledException();
            output.Write(buffer, 0, read);
            hasher.TransformBlock(buffer, 0, read, null, 0);
            Advance(read);
        }
    }

    /// <summary>
    /// Interlocked because segment tasks call this concurrently; the lock keeps Report's throttle
    /// state consistent.
    /// </summary>
    void Advance(long read)
    {
        long now = Interlocked.Add(ref done, read);
        lock (reportLock) Report(phase, now, total, false);
    }

    static string SegmentPath(string destination, int index)
    {
        return destination + ".part" + index;
    }

    static void DeleteSegments(string destination)
    {
        for (int i = 0; i < Streams; i++)
            if (File.Exists(SegmentPath(destination, i))) File.Delete(SegmentPath(destination, i));
    }

    /// <summary>
    /// chunk is size divided by Streams, rounded up. For 20,971,520 bytes, chunk is 5,242,880 and
    /// the ranges are 0–5,242,879 up to 15,728,640–20,971,519, with the last one clipped to size−1.
    /// A segment file longer than its range is deleted; the rest count as saved, so progress
    /// resumes where it stopped.
    /// </summary>
    void DownloadSegmented(string sha, long size, string destination, long start)
    {
        long chunk = (size + Streams - 1) / Streams;
        var from = new long[Streams];
        var to = new long[Streams];
        long saved = 0;
        for (int i = 0; i < Streams; i++)
        {
            from[i] = i * chunk;
            to[i] = Math.Min(size, from[i] + chunk) - 1;
            var info = new FileInfo(SegmentPath(destination, i));
            if (info.Exists && info.Length > to[i] - from[i] + 1) info.Delete();
            else if (info.Exists) saved += info.Length;
        }
        Interlocked.Exchange(ref done, start + saved);

        // Shared token so that once one segment fails, the others stop at their next read instead
        // of finishing.
        var stop = new CancellationTokenSource();
        var jobs = new Task[Streams];
        for (int i = 0; i < Streams; i++)
        {
            int index = i;
            jobs[i] = Task.Run(() =>
                DownloadSegment(sha, SegmentPath(destination, index), from[index], to[index], stop));
        }
        // A user cancel wins, and RangeUnsupportedException is rethrown so Download falls back.
        // Otherwise the first error that is not a cancellation caused by stop is chosen and
        // wrapped as a WebException or IOException, which Download's retry loop catches.
        try { Task.WaitAll(jobs); }
        catch (AggregateException ex)
        {
            stop.Cancel();
            Exception first = null;
            foreach (var inner in ex.Flatten().InnerExceptions)
            {
                if (inner is OperationCanceledException && Cancelled) throw new OperationCanceledException();
                if (inner is RangeUnsupportedException) throw inner;
                if (first == null || first is OperationCanceledException) first = inner;
            }
            if (first is WebException) throw new WebException(first.Message, first);
            throw new IOException(first.Message, first);
        }

        // Joins the segments in order into .part while hashing. Segments are deleted before the
        // check, so a failed check restarts every range from zero.
        var part = destination + ".part";
        using (var hasher = SHA256.Create())
        {
            var buffer = new byte[Buffer];
            using (var output = File.Create(part))
                for (int i = 0; i < Streams; i++)
                    using (var input = File.OpenRead(SegmentPath(destination, i)))
                        for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
                        {
                            output.Write(buffer, 0, read);
                            hasher.TransformBlock(buffer, 0, read, null, 0);
                        }
            hasher.TransformFinalBlock(buffer, 0, 0);
            DeleteSegments(destination);
            if (new FileInfo(part).Length != size || Hex(hasher.Hash) != sha)
            {
                File.Delete(part);
                throw new IOException("Tệp tải về bị lỗi, đang thử lại.");
            }
        }
    }

    /// <summary>
    /// Each attempt resumes from the segment file's length and asks only for the remaining range. A
    /// response other than 206 means the range was ignored and raises RangeUnsupportedException. An
    /// early end of stream is retried inside the task, up to 5 attempts with the same backoff,
    /// before the error reaches WaitAll.
    /// </summary>
    void DownloadSegment(string sha, string path, long from, long to, CancellationTokenSource stop)
    {
        long wanted = to - from + 1;
        var buffer = new byte[Buffer];
        for (int attempt = 1; ; attempt++)
        {
            long have = File.Exists(path) ? new FileInfo(path).Length : 0;
            // A segment has no hash of its own; the whole-file hash after joining covers it.
            if (have >= wanted) return;
            try
            {
                var request = Request(Paths.UpdateUrl + "files/" + sha, 30000);
                request.AddRange(from + have, to);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        throw new RangeUnsupportedException();
                    using (var output = new FileStream(path, FileMode.Append, FileAccess.Write))
                    using (var input = response.GetResponseStream())
                        for (long remaining = wanted - have; remaining > 0;)
                        {
                            // Reads are capped at the bytes remaining, so the file never grows
                            // past its range.
                            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                            if (read <= 0) break;
                            if (Cancelled || stop.IsCancellationRequested) throw new OperationCanceledException();
                            output.Write(buffer, 0, read);
                            remaining -= read;
                            Advance(read);
                        }
                }
                if (new FileInfo(path).Length >= wanted) return;
                throw new IOException("Kết nối bị ngắt giữa chừng.");
            }
            catch (WebException) { if (attempt >= 5) throw; }
            catch (IOException) { if (attempt >= 5) throw; }
            if (Cancelled || stop.IsCancellationRequested) throw new OperationCanceledException();
            Thread.Sleep(1500 * attempt);
        }
    }

    /// <summary>
    /// A file is needed if it is absent from the installed state, has a different hash, is missing,
    /// or has the wrong size. The space estimate is 64 MiB, plus every needed file not reusable
    /// from the same drive, plus the largest needed file. For example, with 100 MiB and 300 MiB
    /// files and neither reusable: 64+100+300+300 = 764 MiB. Each file then takes the first source
    /// that works, in the order of the reused expression below.
    /// </summary>
    void Sync(Release target, Release installed)
    {
        Directory.CreateDirectory(Paths.Game);
        Directory.CreateDirectory(Paths.Staging);

        var needed = new List<ReleaseFile>();
        foreach (var file in target.Files)
        {
            var other = installed == null ? null : installed.Find(file.Path);
            var local = new FileInfo(Paths.InGame(file.Path));
            if (other == null || other.Sha256 != file.Sha256 || !local.Exists || local.Length != file.Size)
                needed.Add(file);
        }

        total = 0;
        long transient = 64L << 20;
        long largest = 0;
        foreach (var file in needed)
        {
            total += file.Size;
            largest = Math.Max(largest, file.Size);
            // Files found on the same drive as Paths.Home are moved rather than copied, so they
            // add no space.
            if (!InOldCache(file))
                transient += file.Size;
        }
        transient += largest;

        long freeTarget = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Paths.Home))).AvailableFreeSpace;
        if (freeTarget < transient)
            throw new IOException(string.Format("Ổ đĩa không đủ chỗ trống. Cần thêm khoảng {0} để cài bản {1}.",
                Size(transient - freeTarget), target.Version));

        phase = (installed == null ? "Đang cài đặt " : "Đang cập nhật lên ") + target.Version + "…";
        done = 0;

        using (var payload = Payload.Open(source))
        {
            var packed = payload == null ? null : payload.Release;
            foreach (var file in needed)
            {
                var staged = Paths.InStaging(file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                // done is set to before + size afterwards, because hashing adds nothing to done
                // and extraction or download already added to it; this keeps the total exact.
                long before = done;
                bool reused =
                    Usable(staged, file) ||
                    FromOldCache(file, staged) ||
                    FromPayload(payload, packed, file, staged);
                if (reused)
                {
                    done = before + file.Size;
                    Report(phase, done, total, true);
                }
                else
                {
                    Download(file.Sha256, file.Size, staged);
                    done = before + file.Size;
                }
            }
        }

        Report("Đang hoàn tất…", total, total, true);
        // The pending marker is written before Apply, so an interruption mid-apply is finished by
        // the next Prepare.
        WriteAtomic(Paths.Pending, target.ToJson());
        Apply(target, installed);
    }

    /// <summary>
    /// Moves each staged file over its game file. Files listed in the previous release but not the
    /// target are then deleted, or renamed aside with OldSuffix if locked. State is written before
    /// the marker is removed, so a crash between the two only repeats a harmless apply.
    /// </summary>
    static void Apply(Release target, Release previous)
    {
        foreach (var file in target.Files)
        {
            var staged = Paths.InStaging(file.Path);
            if (!File.Exists(staged)) continue;
            var current = Paths.InGame(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(current));
            Replace(staged, current);
        }
        if (previous != null)
            foreach (var file in previous.Files)
                if (target.Find(file.Path) == null)
                {
                    var current = Paths.InGame(file.Path);
                    if (File.Exists(current) && !TryDelete(current))
                        File.Move(current, current + OldSuffix + DateTime.UtcNow.Ticks);
                }
        WriteAtomic(Paths.State, target.ToJson());
        File.Delete(Paths.Pending);
        if (Directory.Exists(Paths.Staging)) Directory.Delete(Paths.Staging, true);
    }

    /// <summary>
    /// The old file is deleted first, and if it is locked it is renamed aside. Either way the move
    /// never hits an existing name.
    /// </summary>
    static void Replace(string staged, string destination)
    {
        if (File.Exists(destination) && !TryDelete(destination))
        {
            // Trình cầu nối BrasaLin vẫn có thể giữ chính tệp đó để trả phản hồi cho trò chơi.
            // Không được chuyển vào game/ khi tệp cũ vẫn còn bị khóa, nếu không BrasaLin của
            // lượt kế tiếp sẽ chạy tệp đã lỗi thời.
            if (string.Equals(Path.GetFileName(destination), "CalreMex.exe",
                StringComparison.OrdinalIgnoreCase))
                StopRunning(destination);
            if (!TryDelete(destination))
                File.Move(destination, destination + OldSuffix + DateTime.UtcNow.Ticks);
        }
        File.Move(staged, destination);
    }

    static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Only processes whose main module path matches are stopped. Each is asked to close its main
    /// window and given 3 s; otherwise it is killed and given 3 s more. A process that already
    /// exited or denies access is skipped.
    /// </summary>
    static void StopRunning(string path)
    {
        foreach (var process in Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(path)))
            using (process)
            {
                try
                {
                    if (!Paths.Same(process.MainModule.FileName, path)) continue;
                    if (!process.CloseMainWindow() || !process.WaitForExit(3000))
                    {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
    }

    /// <summary>
    /// Best effort: files that are still locked stay until a later run.
    /// </summary>
    static void CleanOldFiles()
    {
        if (!Directory.Exists(Paths.Game)) return;
        try
        {
            foreach (var path in Directory.GetFiles(Paths.Game, "*.old-*", SearchOption.AllDirectories))
                TryDelete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A staged file left from an interrupted sync is kept only if its size and hash match.
    /// Otherwise it is deleted, so later sources can write to that path.
    /// </summary>
    bool Usable(string path, ReleaseFile file)
    {
        var staged = new FileInfo(path);
        if (!staged.Exists) return false;
        if (staged.Length == file.Size && HashWithProgress(path) == file.Sha256) return true;
        File.Delete(path);
        return false;
    }

    /// <summary>
    /// Every subfolder of Paths.OldCache, plus the game folder of the earlier install.
    /// </summary>
    List<string> ReuseRoots()
    {
        var roots = new List<string>();
        if (Directory.Exists(Paths.OldCache))
            roots.AddRange(Directory.GetDirectories(Paths.OldCache));
        if (reuse != null)
        {
            var path = Path.Combine(reuse, "game");
            if (Directory.Exists(path)) roots.Add(path);
        }
        return roots;
    }

    /// <summary>
    /// Checks only size and drive, not hash, so the space estimate can run low if a candidate later
    /// fails its hash.
    /// </summary>
    bool InOldCache(ReleaseFile file)
    {
        var home = Path.GetPathRoot(Path.GetFullPath(Paths.Home));
        foreach (var root in ReuseRoots())
        {
            var path = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(path);
            if (info.Exists && info.Length == file.Size &&
                string.Equals(Path.GetPathRoot(info.FullName), home, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The verified file is moved, not copied, so a cache entry can be used once only.
    /// </summary>
    bool FromOldCache(ReleaseFile file, string staged)
    {
        foreach (var root in ReuseRoots())
        {
            var path = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != file.Size) continue;
            Report("Đang dùng lại dữ liệu đã có trên máy…", done, total, true);
            if (HashWithProgress(path) != file.Sha256) continue;
            File.Move(path, staged);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Requires the bundled release to list the same hash and the zip to contain game/&lt;path&gt;.
    /// The entry is extracted to .part and verified; a mismatch returns false so the file is
    /// downloaded instead.
    /// </summary>
    bool FromPayload(Payload payload, Release packed, ReleaseFile file, string staged)
    {
        if (packed == null) return false;
        var packedFile = packed.Find(file.Path);
        var entry = payload.Archive.GetEntry("game/" + file.Path);
        if (packedFile == null || packedFile.Sha256 != file.Sha256 || entry == null) return false;

        var part = staged + ".part";
        using (var hasher = SHA256.Create())
        {
            var buffer = new byte[Buffer];
            using (var input = entry.Open())
            using (var output = File.Create(part))
                Copy(input, output, hasher, buffer);
            hasher.TransformFinalBlock(buffer, 0, 0);
            if (new FileInfo(part).Length != file.Size || Hex(hasher.Hash) != file.Sha256)
            {
                File.Delete(part);
                return false;
            }
        }
        if (File.Exists(staged)) File.Delete(staged);
        File.Move(part, staged);
        return true;
    }

    /// <summary>
    /// The archive is closed before returning; only the parsed release is kept.
    /// </summary>
    Release PayloadRelease()
    {
        using (var payload = Payload.Open(source))
            return payload == null ? null : payload.Release;
    }

    /// <summary>
    /// Files from the earlier install's game folder that are not yet in Paths.Game are moved in;
    /// for example, D:\Old\game\data\a.pak becomes data\a.pak, since the prefix ends in a
    /// backslash. The install is then removed, and failures are logged rather than thrown.
    /// </summary>
    void RemovePreviousInstall()
    {
        if (reuse == null) return;
        try
        {
            var oldGame = Path.Combine(reuse, "game");
            if (Directory.Exists(oldGame))
            {
                var root = Path.GetFullPath(oldGame).TrimEnd('\\') + "\\";
                foreach (var path in Directory.GetFiles(oldGame, "*", SearchOption.AllDirectories))
                {
                    var current = Path.Combine(Paths.Game, path.Substring(root.Length));
                    if (File.Exists(current)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(current));
                    File.Move(path, current);
                }
            }
            Paths.RemoveInstall(reuse, false);
            Paths.WriteLog("Đã dọn bản cài cũ ở " + reuse);
        }
        catch (IOException ex)
        {
            Paths.WriteLog("Chưa dọn được bản cài cũ: " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            Paths.WriteLog("Chưa dọn được bản cài cũ: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs after sync, once nothing needs the cache any more; failures are only logged.
    /// </summary>
    static void RemoveOldCache()
    {
        try { if (Directory.Exists(Paths.OldCache)) Directory.Delete(Paths.OldCache, true); }
        catch (IOException ex) { Paths.WriteLog("Chưa xóa được client-cache cũ: " + ex.Message); }
        catch (UnauthorizedAccessException ex) { Paths.WriteLog("Chưa xóa được client-cache cũ: " + ex.Message); }
    }

    /// <summary>
    /// Cancellation is checked every 1 MiB; this method does not change done.
    /// </summary>
    string HashWithProgress(string path)
    {
        using (var hasher = SHA256.Create())
        using (var input = File.OpenRead(path))
        {
            var buffer = new byte[Buffer];
            for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
            {
                if (Cancelled) throw new OperationCanceledException();
                hasher.TransformBlock(buffer, 0, read, null, 0);
            }
            hasher.TransformFinalBlock(buffer, 0, 0);
            return Hex(hasher.Hash);
        }
    }

    /// <summary>
    /// Not cancellable; used for the launcher comparison.
    /// </summary>
    public static string Hash(string path)
    {
        using (var hasher = SHA256.Create())
        using (var input = File.OpenRead(path)) return Hex(hasher.ComputeHash(input));
    }

    /// <summary>
    /// Lowercase hex without dashes; hash comparisons are exact string matches against this form.
    /// </summary>
    static string Hex(byte[] hash)
    {
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// At 1 GiB or more, one decimal in GB (1.5 GiB gives 1.5 GB); below that, whole MB (700 MiB
    /// gives 700 MB).
    /// </summary>
    public static string Size(long bytes)
    {
        if (bytes >= 1L << 30) return (bytes / (double)(1L << 30)).ToString("0.0") + " GB";
        return (bytes / (double)(1L << 20)).ToString("0") + " MB";
    }

    /// <summary>
    /// Unforced reports within 100 ms of the last one are dropped. The unchecked subtraction stays
    /// correct when TickCount wraps.
    /// </summary>
    void Report(string text, long current, long all, bool force)
    {
        int now = Environment.TickCount;
        if (Progress == null || (!force && unchecked(now - lastReport) < 100)) return;
        lastReport = now;
        Progress(text, current, all);
    }
}

/// <summary>
/// Wraps the bundled zip together with its release.json. Open returns null for an empty or missing
/// path, a file that is not a zip, or a zip without release.json.
/// </summary>
sealed class Payload : IDisposable
{
    public ZipArchive Archive;
    public Release Release;
    Stream stream;

    public static Payload Open(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var stream = File.OpenRead(path);
        try
        {
            var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entry = archive.GetEntry("release.json");
            if (entry == null) { archive.Dispose(); stream.Dispose(); return null; }
            // The file stream stays open inside the Payload because entries are read later, in
            // FromPayload; Dispose closes both.
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                return new Payload { Archive = archive, Release = Release.Parse(reader.ReadToEnd()), stream = stream };
        }
        catch (InvalidDataException) { stream.Dispose(); return null; }
    }

    public void Dispose()
    {
        Archive.Dispose();
        stream.Dispose();
    }
}
