/*
 * Collects an install folder and the desktop-link choice in a fixed-size dialog, closing with OK
 * only once the folder proves writable. Target turns the text box into a normalised full path or
 * null, and UpdateSpace, Browse and Accept all rely on it, so they share the same rejection rules.
 * Every text change, including one made by Browse, re-runs UpdateSpace, which reports free space
 * on the target's drive against a 2 GB need. Callers read Folder, which is set only on success,
 * and Desktop, which reads the checkbox live.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

sealed class SetupForm : Form {
    /// <summary>
    /// Only colours and words the space message; Accept does not check it, so low space warns but
    /// never blocks.
    /// </summary>
    const long Needed = 2147483648L; // 2 GB
    public string Folder { get; private set; }
    public bool Desktop { get { return desktop.Checked; } }
    readonly TextBox path = new TextBox();
    readonly Label space = new Label();
    readonly CheckBox desktop = new CheckBox();

    public SetupForm(string initial) {
        Text = "Cài đặt Boom Xính Online " + BuildInfo.Version;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(540, 290);
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        try {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (ArgumentException) {
        }

        Panel banner = Brand.Banner(540, 86, "Phiên bản " + BuildInfo.Version + "\nTự cập nhật mỗi khi mở");

        Label label = new Label();
        label.Text = "Chọn thư mục cài trò chơi:";
        label.ForeColor = Brand.Navy;
        label.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        label.Bounds = new Rectangle(18, 102, 500, 20);

        path.Bounds = new Rectangle(20, 126, 408, 26);
        path.Text = initial;
        path.TextChanged += delegate { UpdateSpace(); };

        Button browse = new Button();
        browse.Text = "Chọn…";
        browse.Bounds = new Rectangle(436, 124, 86, 29);
        browse.Click += delegate { Browse(); };

        space.Bounds = new Rectangle(20, 158, 500, 40);

        desktop.Text = "Tạo lối tắt trên Desktop";
        desktop.Checked = true;
        desktop.Bounds = new Rectangle(20, 200, 300, 24);

        Button install = new Button();
        install.Text = "Cài đặt";
        install.Bounds = new Rectangle(318, 242, 108, 34);
        Brand.Primary(install);
        // The install button has no DialogResult, so only Accept closes the form; Cancel closes
        // through its own.
        install.Click += delegate { Accept(); };

        Button cancel = new Button();
        cancel.Text = "Hủy";
        cancel.DialogResult = DialogResult.Cancel;
        cancel.Bounds = new Rectangle(434, 242, 88, 34);

        AcceptButton = install;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { banner, label, path, browse, space, desktop, install, cancel });
        UpdateSpace();
    }

    string Target() {
        // Strips spaces and quotes around a pasted path; empty, relative and UNC paths starting
        // with two backslashes are rejected.
        string value = path.Text.Trim().Trim('"');
        try {
            // IsPathRooted throws ArgumentException for a character that is invalid in paths.
            if (value.Length == 0 || !Path.IsPathRooted(value) || value.StartsWith(@"\\")) {
                return null;
            }
            string full = Path.GetFullPath(value).TrimEnd('\\');
            // Drive roots are refused: D:\ normalises to D:, which equals its trimmed root and
            // gives null, while D:\Games\ becomes D:\Games.
            return Path.GetPathRoot(full).TrimEnd('\\') == full ? null : full;
        }
        catch (ArgumentException) {
            return null;
        }
        catch (NotSupportedException) {
            return null;
        }
        catch (PathTooLongException) {
            return null;
        }
    }

    void UpdateSpace() {
        string target = Target();
        if (target == null) {
            space.ForeColor = Color.Firebrick;
            space.Text = "Hãy chọn một thư mục, ví dụ D:\\Games\\VelraTor (không chọn thẳng ổ đĩa).";
            return;
        }
        try {
            // An unused drive letter raises DriveNotFoundException, an IOException, and reaches
            // the message below; unexpected exception types are rethrown unchanged.
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(target));
            long free = drive.AvailableFreeSpace;
            space.ForeColor = free < Needed ? Color.Firebrick : Color.FromArgb(70, 90, 120);
            space.Text = "Cần khoảng 2 GB. Ổ " + drive.Name.TrimEnd('\\') + " còn trống " + Updater.Size(free) + "." +
                (free < Needed ? " Không đủ chỗ, hãy chọn ổ khác." : "");
        }
        catch (Exception e) {
            if (!(e is IOException) && !(e is ArgumentException) && !(e is UnauthorizedAccessException)) {
                throw;
            }
            space.ForeColor = Color.Firebrick;
            space.Text = "Không đọc được ổ đĩa này.";
        }
    }

    void Browse() {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
            dialog.Description = "Chọn nơi cài Boom Xính Online. Trò chơi sẽ nằm trong thư mục VelraTor bên trong.";
            dialog.ShowNewFolderButton = true;
            string existing = Target();
            // Climbs to the nearest existing ancestor for the dialog's starting point;
            // D:\Games\New\Game with only D:\Games present starts there, and GetDirectoryName's
            // null past the root ends the loop.
            while (existing != null && !Directory.Exists(existing)) {
                existing = Path.GetDirectoryName(existing);
            }
            if (existing != null) {
                dialog.SelectedPath = existing;
            }
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            string value = dialog.SelectedPath.TrimEnd('\\');
            if (!string.Equals(Path.GetFileName(value), "VelraTor", StringComparison.OrdinalIgnoreCase)) {
                // Appends the game subfolder unless it is already the chosen one; a picked drive
                // root arrives trimmed to D:, two characters, and gets its backslash back because
                // combining onto D: would give a drive-relative path.
                value = Path.Combine(value.Length == 2 ? value + @"\" : value, "VelraTor");
            }
            path.Text = value;
        }
    }

    void Accept() {
        string target = Target();
        if (target == null) {
            MessageBox.Show(this, "Đường dẫn không hợp lệ. Hãy chọn một thư mục trên ổ đĩa của máy.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Writing and deleting a uniquely named empty file proves that new files can be created,
        // which an existing folder alone does not guarantee.
        string probe = Path.Combine(target, ".write-test-" + Guid.NewGuid().ToString("N"));
        // Taken before CreateDirectory so the failure path removes only a folder this attempt
        // made, and only while it is empty; parents created along with it stay.
        bool created = !Directory.Exists(target);
        try {
            Directory.CreateDirectory(target);
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e) {
            if (!(e is IOException) && !(e is UnauthorizedAccessException) && !(e is NotSupportedException)) {
                throw;
            }
            if (created && Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length == 0) {
                Directory.Delete(target);
            }
            MessageBox.Show(this, "Không ghi được vào thư mục này (có thể cần quyền quản trị, ví dụ Program Files).\n" +
                "Hãy chọn thư mục khác, ví dụ D:\\Games\\VelraTor.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Folder = target;
        // Assigning DialogResult closes the modal form and makes ShowDialog return OK.
        DialogResult = DialogResult.OK;
    }
}
