/*
 * Keeps the per-user traces of an install: a Start menu link, an optional desktop link and the
 * uninstall entry under the current user's Uninstall registry key. Register writes the links and
 * the entry, SetVersion later updates version and size only in an entry that already exists,
 * PreviousHome reads the recorded folder back, and Unregister removes all of it. Each public
 * method returns at once when Paths.Isolated is true. Links are built through the late-bound
 * WScript.Shell COM object, with Paths.Launcher as target and Paths.Home as working folder.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class Shell {
    const string DonateName = "Ủng hộ ZensaRia.url";
    static string Desktop { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Boom Xính Online.lnk"); } }
    static string StartMenu { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Boom Xính Online.lnk"); } }
    static string DesktopDonate { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DonateName); } }
    static string StartMenuDonate { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DonateName); } }

    public static void RemoveDonateShortcuts() {
        if (Paths.Isolated) {
            return;
        }
        // Each file gets its own try, so a failure on the desktop link still lets the Start menu
        // one be removed; failures are only logged.
        foreach (string file in new string[] { DesktopDonate, StartMenuDonate }) {
            try {
                if (System.IO.File.Exists(file)) {
                    System.IO.File.Delete(file);
                }
            } catch (Exception e) {
                Paths.WriteLog("Không xoá được lối tắt ủng hộ cũ: " + e.Message);
            }
        }
    }

    public static string PreviousHome() {
        if (Paths.Isolated) {
            return null;
        }
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Paths.UninstallKey)) {
            string folder = key == null ? null : key.GetValue("InstallLocation") as string;
            // The recorded folder counts only if the launcher executable still exists there; a
            // missing key, an empty or non-string value, or a deleted install all give null.
            if (string.IsNullOrEmpty(folder) || !System.IO.File.Exists(System.IO.Path.Combine(folder, Paths.LauncherName))) {
                return null;
            }
            return folder;
        }
    }

    public static void Register(string version, bool desktop) {
        if (Paths.Isolated) {
            return;
        }
        // Unchecking the desktop option deletes a link left by an earlier install, while the Start
        // menu link is rewritten every time.
        if (desktop) {
            Shortcut(Desktop);
        }
        else if (System.IO.File.Exists(Desktop)) {
            System.IO.File.Delete(Desktop);
        }
        Shortcut(StartMenu);
        RemoveDonateShortcuts();
        // CreateSubKey opens an existing entry, so reinstalling overwrites its values in place.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey)) {
            key.SetValue("DisplayName", "Boom Xính Online");
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "Boom Xính");
            key.SetValue("DisplayIcon", Paths.Launcher + ",0");
            key.SetValue("InstallLocation", Paths.Home);
            // The quotes keep a launcher path that contains spaces as one program ahead of the
            // switches.
            key.SetValue("UninstallString", "\"" + Paths.Launcher + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + Paths.Launcher + "\" --uninstall --yes");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    public static void SetVersion(string version, long bytes) {
        if (Paths.Isolated) {
            return;
        }
        // Opened writable but not created, so without a prior Register this does nothing.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Paths.UninstallKey, true)) {
            if (key == null) {
                return;
            }
            key.SetValue("DisplayVersion", version);
            // EstimatedSize is in kilobytes as a DWORD: 3,221,225,472 bytes / 1024 gives
            // 3,145,728, and values above int.MaxValue are clamped.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
        }
    }

    public static void Unregister() {
        if (Paths.Isolated) {
            return;
        }
        foreach (string file in new string[] { Desktop, StartMenu, DesktopDonate, StartMenuDonate }) {
            if (System.IO.File.Exists(file)) {
                System.IO.File.Delete(file);
            }
        }
        // With false, a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, false);
    }

    static void Shortcut(string path) {
        Type type = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(type);
        object link = null;
        try {
            // Members are invoked by name through reflection; CreateShortcut only prepares the
            // link object, and nothing reaches disk until Save.
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Paths.Launcher });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Paths.Home });
            linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Paths.Launcher + ",0" });
            linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Boom Xính Online" });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally {
            if (link != null) {
                Marshal.FinalReleaseComObject(link);
            }
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
