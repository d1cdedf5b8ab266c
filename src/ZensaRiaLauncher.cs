/*
 * Decides on each run whether to install, uninstall or play. Main holds a session-local named
 * mutex so only one instance works at a time, then calls Uninstall, calls Setup when the running
 * executable is not the installed launcher, or calls Play. Setup and Play can hand back a program
 * and arguments to restart, and Main starts that program only after releasing the mutex. Play runs
 * the updater on a background thread behind a progress dialog, starts a hidden tunnel process,
 * polls a local HTTP port until it answers, then launches the client and kills the tunnel once the
 * client exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class ZensaRiaLauncher {
    [STAThread] static int Main(string[] args) {
        Application.EnableVisualStyles();
        // The |= adds TLS 1.2 to the enabled protocols without removing any, since .NET 4.5 does
        // not enable TLS 1.2 by default.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Raises the per-host limit above the framework's default of two concurrent connections
        // for client applications.
        ServicePointManager.DefaultConnectionLimit = 16;
        Options options = Options.Parse(args);
        string restart = null, restartArguments = null;
        bool created; string mutexName = @"Local\ZensaRiaOnlineLauncher";
        // Isolated installs get one mutex per home folder, so separate homes can run side by side.
        // The home path is flattened because a backslash after the Local\ prefix is not allowed in
        // a mutex name; for example C:\Games\BX becomes c__games_bx.
        if (Paths.Isolated) mutexName += "-" + Path.GetFullPath(Environment.GetEnvironmentVariable("ZENSARIA_HOME")).ToLowerInvariant().Replace('\\', '_').Replace(':', '_');
        int code;
        using (Mutex mutex = new Mutex(true, mutexName, out created)) {
            // Another instance already owns the mutex. Update-only runs exit quietly with 0
            // instead of showing a message box.
            if (!created) { if (!options.UpdateOnly) MessageBox.Show("Boom Xính Online đang mở.", "Boom Xính Online"); return 0; }
            try {
                // A run from anywhere other than the installed launcher path counts as an
                // installer run.
                if (options.Uninstall) code = Uninstall(options);
                else if (!Paths.Same(Application.ExecutablePath, Paths.Launcher)) code = Setup(options, out restart, out restartArguments);
                else code = Play(options, out restart, out restartArguments);
            } catch (Exception error) {
                Paths.WriteLog("Lỗi: " + error);
                if (!options.UpdateOnly) MessageBox.Show(error.Message, "Boom Xính Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
                code = 1;
            } finally { mutex.ReleaseMutex(); }
        }
        // The restart is started after the mutex has been released; otherwise the new instance
        // would find it still held and exit at once.
        if (restart != null) {
            using (Process process = Process.Start(new ProcessStartInfo(restart, restartArguments){ UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(restart) })) {
                // Update-only callers get the restarted process's exit code, so the whole update
                // chain reports one result.
                if (options.UpdateOnly) { process.WaitForExit(); return process.ExitCode; }
                return 0;
            }
        }
        return code;
    }

    static int Setup(Options options, out string restart, out string restartArguments) {
        restart = null; restartArguments = null;
        string oldHome = Shell.PreviousHome();
        // Folder precedence is the command-line folder, then the home of an earlier install, then
        // the default home.
        string folder = options.Dir ?? oldHome ?? Paths.Home;
        bool desktop = true;
        if (!options.Yes) using (SetupForm dialog = new SetupForm(folder)) {
            if (dialog.ShowDialog() != DialogResult.OK) return 0;
            folder = dialog.Folder; desktop = dialog.Desktop;
        }
        Paths.Choose(folder);
        string running = Application.ExecutablePath;
        Directory.CreateDirectory(Paths.Home);
        File.WriteAllText(Path.Combine(Paths.Home, Paths.Marker), BuildInfo.Version);
        // The new launcher is written to a .new file first, so the existing launcher is deleted
        // only after a complete copy exists.
        string temporary = Paths.Launcher + ".new";
        bool extracted = false;
        using (Payload payload = Payload.Open(running)) {
            // The launcher comes from the embedded payload when one is present; otherwise the
            // running executable copies itself.
            var executable = payload == null ? null : payload.Archive.GetEntry("launcher/ZensaRiaOnline.exe");
            if (executable != null) { executable.ExtractToFile(temporary, true); extracted = true; }
        }
        if (!extracted) File.Copy(running, temporary, true);
        if (File.Exists(Paths.Launcher)) File.Delete(Paths.Launcher);
        File.Move(temporary, Paths.Launcher);
        Shell.Register(BuildInfo.Version, desktop);
        Paths.WriteLog("Đã cài trình khởi động " + BuildInfo.Version + " vào " + Paths.Home + " từ " + running);
        string reuse = options.Reuse ?? oldHome;
        // Source is passed only when a payload was found, pointing the installed launcher back at
        // this file. Reuse is dropped when it equals the new home, so an install is never reused
        // onto itself.
        Options launch = new Options { Yes = options.Yes, UpdateOnly = options.UpdateOnly, Source = extracted ? running : null, Reuse = reuse != null && !Paths.Same(reuse, Paths.Home) ? reuse : null };
        restart = Paths.Launcher; restartArguments = launch.ToArguments(false);
        return 0;
    }

    static int Uninstall(Options options) {
        if (!options.Yes && MessageBox.Show("Gỡ Boom Xính Online khỏi máy?\n\nDữ liệu trò chơi trong " + Paths.Home + " sẽ bị xóa.", "Boom Xính Online", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;
        Shell.Unregister();
        Paths.RemoveInstall(Paths.Home, true);
        // The ping makes the shell wait about two seconds so this process can exit before del
        // removes its executable. rmdir without /s succeeds only if the folder is already empty.
        string script = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Paths.Launcher + "\" & rmdir \"" + Paths.Home + "\"";
        Process.Start(new ProcessStartInfo("cmd.exe", script){ CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() }).Dispose();
        if (!options.Yes) MessageBox.Show("Đã gỡ Boom Xính Online.", "Boom Xính Online");
        return 0;
    }

    static int Play(Options options, out string restart, out string restartArguments) {
        restart = null; restartArguments = null;
        Updater updater = new Updater(options.Source, !options.NoSelfUpdate, options.Reuse);
        if (options.UpdateOnly) {
            // In update-only mode a Restart outcome re-runs the launcher with the same options.
            // Otherwise the version and size are recorded; the size is 0 when the game folder is
            // missing, because FolderSize throws on a missing folder.
            if (updater.Prepare() == Outcome.Restart) { restart = Paths.Launcher; restartArguments = options.ToArguments(true); }
            else Shell.SetVersion(updater.Version, Directory.Exists(Paths.Game) ? FolderSize(Paths.Game) : 0);
            return 0;
        }
        Process game = null, tunnel = null; bool relaunch = false;
        Shell.RemoveDonateShortcuts();
        try {
            using (Form dialog = new Form()) using (Label status = new Label()) using (ProgressBar progress = new ProgressBar()) using (Button cancel = new Button()) {
                dialog.Text = "Boom Xính Online";
                dialog.ClientSize = new Size(440, 186);
                dialog.BackColor = Color.White;
                try { dialog.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = true;
                // Set true only by the Shown handler's finally block, so the FormClosing guard
                // lets the program's own Close through.
                bool finished = false;
                status.SetBounds(16, 88, 408, 34);
                status.ForeColor = Brand.Navy;
                status.Text = "Đang chuẩn bị trò chơi…";
                progress.SetBounds(16, 124, 408, 18);
                progress.Style = ProgressBarStyle.Marquee;
                cancel.SetBounds(344, 150, 80, 26);
                cancel.Text = "Hủy";
                cancel.Click += delegate {
                    updater.Cancelled = true;
                    cancel.Enabled = false;
                    status.Text = "Đang dừng… Lần sau mở lại sẽ tải tiếp.";
                };
                dialog.Controls.Add(Brand.Banner(440, 74, ""));
                dialog.Controls.Add(status);
                dialog.Controls.Add(progress);
                dialog.Controls.Add(cancel);
                dialog.FormClosing += delegate(object sender, FormClosingEventArgs e) {
                    // While work is running, the window's close box acts as Cancel instead of
                    // closing it.
                    if (!finished && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; if (cancel.Enabled) cancel.PerformClick(); }
                };
                updater.Progress = delegate(string text, long current, long all) {
                    // Progress is raised on the worker thread, so it is marshalled to the UI
                    // thread and dropped when the window has no handle or is disposed.
                    if (dialog.IsHandleCreated && !dialog.IsDisposed) dialog.BeginInvoke((Action)(() => ShowProgress(updater, status, progress, text, current, all)));
                };
                // Progress is shown in thousandths, matching the scale used by ShowProgress.
                progress.Maximum = 1000;
                dialog.Shown += async delegate {
                    try {
                        Outcome outcome = await Task.Run(() => updater.Prepare());
                        // Returning here still runs the finally block, which closes the dialog;
                        // the relaunch then happens after Application.Run returns.
                        if (outcome == Outcome.Restart) { relaunch = true; return; }
                        Shell.SetVersion(updater.Version, FolderSize(Paths.Game));
                        dialog.Text = "Boom Xính Online " + updater.Version;
                        cancel.Enabled = false;
                        progress.Style = ProgressBarStyle.Marquee;
                        status.Text = "Đang kết nối máy chủ…";
                        // Refuses to start when something is already listening on either port,
                        // which would make the server check below succeed against the wrong
                        // process.
                        CheckPorts();
                        tunnel = Run(Tunnel(), "zensaria.conf", true);
                        await Task.Run(() => WaitForServer(tunnel));
                        game = Run(Paths.InGame("client/ZensaRia.exe"), "", false);
                    } catch (OperationCanceledException) {
                    } catch (Exception error) {
                        Paths.WriteLog("Lỗi: " + error);
                        MessageBox.Show(dialog, error.Message, "Boom Xính Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    } finally { finished = true; dialog.Close(); }
                };
                Application.Run(dialog);
            }
            if (relaunch) { restart = Paths.Launcher; restartArguments = options.ToArguments(true); return 0; }
            // The game stays null on failure, cancel or restart before launch.
            if (game == null) return 1;
            game.WaitForExit(); return game.ExitCode;
        } finally {
            if (game != null) game.Dispose();
            if (tunnel != null) try {
                // The tunnel lives only as long as the game. InvalidOperationException is caught
                // in case the process is already gone.
                if (!tunnel.HasExited) { tunnel.Kill(); tunnel.WaitForExit(); }
            } catch (InvalidOperationException) { } finally { tunnel.Dispose(); }
        }
    }

    static void ShowProgress(Updater updater, Label status, ProgressBar progress, string text, long current, long all) {
        // After a cancel, later updates are ignored so the stopping message stays visible.
        if (updater.Cancelled) return;
        if (all > 0) {
            progress.Style = ProgressBarStyle.Continuous;
            // For example, 5 MB of 20 MB gives 5 * 1000 / 20 = 250. Math.Min caps the value at
            // 1000 if current ever exceeds all.
            progress.Value = (int)Math.Min(1000, current * 1000 / all);
            status.Text = text + "\n" + Updater.Size(current) + " / " + Updater.Size(all);
        } else { progress.Style = ProgressBarStyle.Marquee; status.Text = text; }
    }

    static string Tunnel() { return Paths.InGame("stunnel/tstunnel.exe"); }
    /// <summary>
    /// Sums file lengths recursively and throws if the folder does not exist.
    /// </summary>
    static long FolderSize(string folder) { long total = 0; foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) total += new FileInfo(path).Length; return total; }
    static Process Run(string executable, string arguments, bool hidden) {
        return Process.Start(new ProcessStartInfo(executable, arguments){ WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false, CreateNoWindow = hidden });
    }
    static void CheckPorts() {
        foreach (IPEndPoint listener in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()) if (listener.Port == 8772 || listener.Port == 19761)
            throw new InvalidOperationException("Hãy đóng game và cửa sổ kết nối Boom Xính cũ rồi mở lại.");
    }
    static void WaitForServer(Process tunnel) {
        // There are at most 12 attempts, each with a timeout of 1.2 s and a 0.35 s pause, which is
        // roughly 19 seconds in all; the loop stops early if the tunnel exits.
        for (int tries = 0; tries < 12 && !tunnel.HasExited; tries++) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8772/");
                // With the proxy disabled, the loopback request is never routed through a system
                // proxy, and redirects are not followed.
                request.Proxy = null; request.Timeout = 1200; request.AllowAutoRedirect = false;
                // Only a 200 reply while the tunnel is still running counts. Error statuses
                // surface as WebException and lead to another try.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) if (response.StatusCode == HttpStatusCode.OK && !tunnel.HasExited) return;
            } catch (WebException) { }
            Thread.Sleep(350);
        }
        throw new InvalidOperationException("Không kết nối được máy chủ Boom Xính. Kiểm tra Internet rồi mở lại trò chơi.");
    }
}
