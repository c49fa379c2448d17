using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// PaintBrush's own installer, per user and without asking for an administrator:
// it puts the app under %LOCALAPPDATA%\Programs, adds its shortcuts, and can
// update it and take it away again. Logs to %TEMP%\PaintBrush-setup.log.
// Exit codes:
//   0  installed
//   1  could not install (see the log)
//   3  cancelled
//   4  the app is running (quiet setups only)
//   5  another setup.exe for this app is still running

internal static class Setup {
    // setup.txt, embedded in this program:
    //   app_name=PaintBrush    what the installed exe is called
    //   app_id=…               the registration key and the log's name
    //   version=1.0.0          the version being installed
    //   install_dir=…          the per user folder under %LOCALAPPDATA%\Programs
    // Optional (falls back to app_name):
    //   link_name=…            the shortcuts and Add/Remove Programs entry
    private static string AppName;
    private static string AppId;
    private static string Version;
    private static string ExeName;
    private static string Dir;
    private static string Programs;
    private static string LogFile;
    private static string LinkName;
    private static bool Quiet;

    // Only one setup.exe for this app runs at once: a second could rename the
    // folder out from under the first, or walk in while it is unpacking.
    private static Mutex SetupLock;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [STAThread]
    static int Main(string[] args) {
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // The quiet switch counts anywhere in the arguments, but only the first argument picks the
        // mode: "/quiet /update" is a plain quiet install.
        Quiet = Array.Exists(args, a => string.Equals(a, "/quiet", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase));
        // Until setup.txt has passed its check, a failure goes to the plain log.
        LogFile   = Path.Combine(Path.GetTempPath(), LogFor(null));
        Application.EnableVisualStyles();

        try {
            var cfg = ReadConfig();
            AppName   = cfg["app_name"];
            AppId     = cfg["app_id"];
            Version   = cfg["version"];
            ExeName   = AppName + ".exe";
            LinkName  = cfg.ContainsKey("link_name") && cfg["link_name"].Length > 0 ? cfg["link_name"] : AppName;
            Programs  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            // install_dir has passed the file-name check, so it holds no separator and Dir is always
            // one level below Programs.
            Dir       = Path.Combine(Programs, cfg["install_dir"]);
            LogFile   = Path.Combine(Path.GetTempPath(), LogFor(AppId));
            Log("start " + Version + " " + string.Join(" ", args));

            // The asking stage of an uninstall takes no lock. It exits right after starting its
            // copy, and that copy ("/uninstall-run") must get the lock with WaitOne(0) while this
            // process may still be alive.
            bool dialogFirst = mode == "/uninstall"
                            || (mode != "/uninstall-run" && Payload() == null);
            if (!dialogFirst && !Alone()) return Busy();
            if (mode == "/uninstall-run") return Uninstall(args.Length > 1 ? Pid(args[1]) : 0);
            // An exe with no payload.zip embedded is the uninstaller and always removes, whatever
            // arguments it gets.
            if (mode == "/uninstall" || Payload() == null) return UninstallFromCopy();
            if (mode == "/update")    return Install(true, args.Length > 1 ? Pid(args[1]) : 0);
            return Install(false, 0);
        } catch (Exception ex) {
            Log("failed: " + ex);
            Fail(ex.Message);
            return 1;
        }
    }

    // The log's file name: the default app keeps the plain name, any other
    // app's installer takes its app_id, made safe for a file name.
    private static string LogFor(string appId) {
        if (string.IsNullOrEmpty(appId) || appId == "com.paintbrush.app")
            return "PaintBrush-setup.log";
        var safe = new StringBuilder();
        foreach (var ch in appId)
            safe.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' ? ch : '_');
        // An app_id of "org.x app" gives "PaintBrush-setup-org.x_app.log".
        return "PaintBrush-setup-" + safe + ".log";
    }

    // True when this is the only setup for this app: a second caller gets a
    // message and exit code 5. A lock that cannot be made at all is the only
    // case where going on without one is right.
    private static bool Alone() {
        try {
            // The "Local\" prefix scopes the name to this logon session. A backslash anywhere else
            // in a mutex name is not allowed, hence the replacement.
            SetupLock = new Mutex(false, "Local\\PaintBrush-setup-" + AppId.Replace('\\', '_'));
            // WaitOne(0) does not wait: a lock already held means another setup is running.
            // SetupLock stays in a static field, so the lock is held until this process exits.
            try { return SetupLock.WaitOne(0); }
            catch (AbandonedMutexException) { return true; }   // the last one died holding it
        } catch (Exception e) {
            Log("no setup lock (" + e.Message + "): going on without one");
            return true;
        }
    }

    private static int Busy() {
        string said = AppName + " setup is already running.";
        Log(said + " (exit code 5)");
        if (!Quiet)
            Box(() => MessageBox.Show(said, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information), said);
        return 5;
    }

    private static Dictionary<string, string> ReadConfig() {
        var d = new Dictionary<string, string>();
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.txt"))
        using (var r = new StreamReader(s, Encoding.UTF8)) {
            string line;
            while ((line = r.ReadLine()) != null) {
                int i = line.IndexOf('=');
                // Lines without "=", or starting with it, are ignored. Key and value are trimmed,
                // and a later line for the same key wins.
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }
        // These four are required: each must be present, non-empty and free of any character a
        // file name may not hold.
        foreach (var k in new[] { "app_name", "app_id", "version", "install_dir" })
            if (!d.ContainsKey(k) || d[k].Length == 0 || d[k].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new Exception("setup.txt: " + k);
        return d;
    }

    private static Stream Payload() {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
    }

    private static int Pid(string s) {
        int n; return int.TryParse(s, out n) ? n : 0;
    }

    // ---------------------------------------------------------------- install

    private static int Install(bool update, int pid) {
        // Stays 1 unless the work finishes or WaitClosed returns its own code.
        int code = 1;
        Exception error = null;
        ShowWindow((update ? "Updating " : "Installing ") + AppName + "…");

        var t = new Thread(() => {
            try {
                // Must be read before Swap, which always leaves Dir in place. Read afterwards,
                // every run would look like an update and never get a desktop shortcut.
                bool first = !Directory.Exists(Dir);   // decided while the app was still out
                if (update) WaitForApp(pid);
                else {
                    int blocked = WaitClosed();
                    // The early return still runs finally, which closes the window; code carries 3
                    // or 4 out.
                    if (blocked != 0) { code = blocked; return; }
                }
                Unpack(Dir + ".new");
                Swap();
                Register();
                Shortcuts(first);
                Log("installed " + Version + " in " + Dir);
                code = 0;
            } catch (Exception e) {
                error = e;
                Log("install failed: " + e);
            } finally {
                // Set before Close so FormClosing lets this close through; every other close, such
                // as the title bar's X, is cancelled while the work runs.
                closing = true;
                win.BeginInvoke(new Action(() => win.Close()));
            }
        });
        t.IsBackground = true;
        // The worker starts only once the window is shown, so the handle exists for Progress, Ask
        // and the final BeginInvoke.
        win.Shown += (s, e) => t.Start();
        Application.Run(win);
        t.Join();

        // Shown only after the progress window has closed.
        if (error != null) Fail(error.Message);
        if (OpensApp(code, update, error != null)) Open();
        return code;
    }

    // An update opens the app again whether it succeeded or failed; a plain
    // install opens it only when it succeeded and someone is there to see it.
    private static bool OpensApp(int code, bool update, bool failed) {
        // Updates never go through WaitClosed, so code is 0 or 1 here. A failed update reopens
        // whatever copy is in Dir.
        if (update) return code == 0 || failed;
        return code == 0 && !Quiet;
    }

    // ------------------------------------------------------------------ ui

    private static Form win;
    private static volatile bool closing;
    private static Label say;
    private static ProgressBar bar;

    private static void ShowWindow(string text) {
        win = new Form {
            Text = AppName, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(420, 110), ShowInTaskbar = true,
            BackColor = Color.FromArgb(21, 23, 26), ForeColor = Color.FromArgb(230, 232, 234)
        };
        try { win.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        say = new Label { Text = text, AutoSize = false, Left = 20, Top = 22, Width = 380, Height = 24, Font = new Font("Segoe UI", 10f) };
        bar = new ProgressBar { Left = 20, Top = 60, Width = 380, Height = 14, Minimum = 0, Maximum = 1000,
                                Style = ProgressBarStyle.Continuous };
        win.Controls.Add(say); win.Controls.Add(bar);
        win.FormClosing += (s, e) => { if (!closing) e.Cancel = true; };
    }

    private static void Progress(double f) {
        // Fractions map to 0-1000 and are clamped: 0.5 gives 500, and 1.2 gives 1000.
        int v = Math.Max(0, Math.Min(1000, (int)(f * 1000)));
        // Progress reported before the window has a handle is dropped. BeginInvoke is used because
        // the worker thread may not touch the bar itself.
        if (win != null && win.IsHandleCreated)
            win.BeginInvoke(new Action(() => bar.Value = v));
    }

    // A dialog is only shown when there is a desktop to show it on, because
    // MessageBox throws rather than returning without one. Every dialog that
    // could not be shown is logged.
    private static DialogResult Box(Func<DialogResult> show, string text) {
        if (!Environment.UserInteractive) {
            Log("not shown (nobody to show it to): " + text);
            return DialogResult.None;
        }
        try { return show(); }
        catch (Exception e) { Log("not shown (" + e.Message + "): " + text); return DialogResult.None; }
    }

    // Quiet (/quiet or /S) setups are never asked: the answer is always no.
    // Over our own window the question is asked on its thread.
    private static bool Ask(string text, MessageBoxButtons buttons, DialogResult yes) {
        if (Quiet) { Log("not asked (quiet): " + text); return false; }
        var r = DialogResult.None;
        if (win != null && win.IsHandleCreated) {
            try {
                // Invoke waits for the box, so r holds the answer when it returns. With win as
                // owner, the box stays above the progress window.
                win.Invoke(new Action(() => r = Box(() => MessageBox.Show(win, text, AppName,
                                                                          buttons, MessageBoxIcon.Information), text)));
            } catch (Exception e) { Log("not asked (" + e.Message + "): " + text); }
        } else {
            r = Box(() => MessageBox.Show(text, AppName, buttons, MessageBoxIcon.Information), text);
        }
        return r == yes;
    }

    // Why this installer could not go ahead: always logged, and shown unless
    // the setup is quiet.
    private static void Fail(string why) {
        // must never throw - it runs on the way out of a failure
        var text = "could not be installed: " + why;
        try {
        // No payload means this run is the uninstaller, so the message says "removed".
        text = AppName + " could not be " + (Payload() == null ? "removed" : "installed") + ": " + why;
        Log(text);
        if (Quiet) return;
        Box(() => MessageBox.Show(text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error), text);
        } catch (Exception e) { Log("failing: " + e.Message + " (" + text + ")"); }
    }

    // Exit code 4 when this is a quiet setup and the app is running, 3 when
    // the user cancels: either way, nothing is installed.
    private static int WaitClosed() {
        while (Running().Count > 0) {
            if (Quiet) {
                Log("not installed: " + AppName + " is running from " + Dir
                    + " (exit code 4). Close it and run setup again.");
                return 4;
            }
            if (!Ask(AppName + " is running. Close it to continue.", MessageBoxButtons.RetryCancel, DialogResult.Retry))
                return 3;
        }
        return 0;
    }

    // --------------------------------------------------- while an app runs
    //
    // An update waits for the app to go:
    //  1. the process that asked for the update, when one was named;
    //  2. a grace window for anything else running from $Dir;
    //  3. whatever still runs from $Dir after that is stopped.
    private static void WaitForApp(int pid) {
        if (pid > 0) {
            try {
                var p = Process.GetProcessById(pid);
                // The named process gets one minute. If it is still there, the update fails and,
                // being an update, reopens the app.
                if (!p.WaitForExit(60000)) throw new Exception(AppName + " did not close.");
            } catch (ArgumentException) { }          // already gone
        }
        var grace = DateTime.UtcNow.AddSeconds(20);
        // Polled every half second for up to 20 seconds.
        while (Running().Count > 0 && DateTime.UtcNow < grace)
            Thread.Sleep(500);
        foreach (var p in Running()) {
            Log("stopping " + p.ProcessName + " " + p.Id);
            // Errors are ignored here; a folder still locked afterwards is waited out by the
            // retries in Swap.
            try { p.Kill(); p.WaitForExit(10000); } catch { }
        }
    }

    // True only for a file under dir.
    private static bool InFolder(string file, string dir) {
        if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(dir)) return false;
        // The trailing separator keeps a sibling out: for dir "C:\P\App", the file
        // "C:\P\App2\x.exe" does not start with "C:\P\App\".
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Process> Running() {
        var us = Process.GetCurrentProcess().Id;
        var hits = new List<Process>();
        foreach (var p in Process.GetProcesses()) {
            if (p.Id == us) continue;
            try {
                // MainModule throws for processes that have exited or cannot be inspected, such as
                // another bitness or account. Those are skipped.
                if (InFolder(p.MainModule.FileName, Dir)) hits.Add(p);
            } catch { /* gone, or not ours to inspect */ }
        }
        return hits;
    }

    // ------------------------------------------------------------- package

    private static void Unpack(string to) {
        DeleteDir(to);
        Directory.CreateDirectory(to);
        // An entry whose name climbs out of the target folder is refused.
        string root = Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (Stream z = Payload())
        using (var zip = new ZipArchive(z, ZipArchiveMode.Read)) {
            // The bar runs 0-0.95 here by bytes unpacked, 1 once the swap is done.
            long total = 0, done = 0;
            // Sizes are uncompressed bytes, so progress follows what is written to disk.
            foreach (var e in zip.Entries) total += e.Length;
            bool packedExe = false;
            foreach (var e in zip.Entries) {
                string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                int slash = rel.IndexOf(Path.DirectorySeparatorChar);
                // The package's top folder is dropped: "PaintBrush/res/a.png" becomes "res\a.png"
                // in the target, and a file at the zip's top level, with no slash, is skipped.
                if (slash < 0 || rel.EndsWith(Path.DirectorySeparatorChar.ToString())) continue;        // a folder of its own
                string name = rel.Substring(slash + 1);
                if (string.Equals(name, ExeName, StringComparison.OrdinalIgnoreCase)) packedExe = true;
                // GetFullPath folds any ".." first, so the prefix test below sees where the file
                // really lands.
                string target = Path.GetFullPath(Path.Combine(to, name));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("a file in the package points outside its folder: " + e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // CreateNew: a second entry for the same file is refused
                // rather than copied over the first.
                using (Stream i = e.Open())
                using (var o = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                    i.CopyTo(o);
                done += e.Length;
                // An empty package leaves the bar at 0 rather than dividing by zero.
                Progress(total > 0 ? 0.95 * done / total : 0);
            }
            // A copy without the exe is no update at all.
            if (!File.Exists(Path.Combine(to, ExeName)))
                throw new Exception(Missing(packedExe));
        }
        // No user details in here: this is here to tell one extracted copy
        // from another.
        File.WriteAllText(Path.Combine(to, "install.json"),
            "{\"app_id\": \"" + AppId.Replace("\\", "").Replace("\"", "")
            + "\", \"version\": \"" + Version.Replace("\\", "").Replace("\"", "") + "\"}",
            new UTF8Encoding(false));
    }

    // Either the package never held the exe (a broken installer), or the exe
    // was written and then removed again, as some antivirus products do.
    private static string Missing(bool packed) {
        return packed
            ? ExeName + " was copied to the install folder and then was gone."
              + " Close any other " + AppName + " installer and run this one again."
              + " If it happens again, your antivirus may be removing the file:"
              + " allow " + AppName + " in it, then run setup again."
            : "this installer is damaged (it holds no " + ExeName + ")."
              + " Download it again.";
    }

    // The installed copy is moved aside, the new one moved in whole, and the
    // old one put back if that fails.
    private static void Swap() {
        var fresh = Dir + ".new";
        var old = Dir + ".old";
        // Directory.Move fails when the target exists, so any .old left from an earlier run goes
        // first.
        DeleteDir(old);
        if (Directory.Exists(Dir)) Retry(() => Directory.Move(Dir, old), "the installed copy is in use");
        try { Retry(() => Directory.Move(fresh, Dir), "the new copy could not be put in place"); }
        catch {
            // Only when nothing stands at Dir, since Directory.Move cannot move onto an existing
            // folder.
            if (Directory.Exists(old) && !Directory.Exists(Dir)) Directory.Move(old, Dir);  // put it back
            throw;
        }
        // A leftover .old does no harm: the next Swap deletes it first.
        try { DeleteDir(old); } catch (Exception e) { Log("the old copy stays until the next update: " + e.Message); }
        Progress(1);
    }

    // A scanner or a lock on one of these folders is held off by waiting it
    // out: up to 40 retries, half a second apart.
    private static void Retry(Action a, string why) {
        // tries runs 0 to 40: 41 attempts and about 20 seconds of waiting before failing with why.
        // Only IOException and UnauthorizedAccessException are retried; anything else fails at
        // once.
        for (int tries = 0; ; tries++) {
            try { a(); break; }
            catch (IOException) { if (tries >= 40) throw new Exception(why + "."); }
            catch (UnauthorizedAccessException) { if (tries >= 40) throw new Exception(why + "."); }
            Thread.Sleep(500);
        }
    }

    private static void DeleteDir(string d) {
        if (!Directory.Exists(d)) return;
        foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Retry(() => Directory.Delete(d, true), "could not delete " + d);
    }

    // --------------------------------------------------------------- after

    private static void Open() {
        var exe = Path.Combine(Dir, ExeName);
        if (!File.Exists(exe)) return;
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Dir, UseShellExecute = false }); }
        catch (Exception e) { Log("could not open the app: " + e.Message); }
    }

    // For uninstall.exe and for anyone looking: this is what shows in Settings
    private static string UninstallKey() {
        return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;
    }

    // Once the installed exe is in place, before its shortcuts.
    private static void Register() {
        var exe = Path.Combine(Dir, ExeName);
        long kb = 0;
        // Each file is counted in whole KB, rounded down: three 1,500-byte files count as 3 KB,
        // and a 500-byte file as 0. EstimatedSize is in KB and capped to fit an int.
        foreach (var f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)) kb += new FileInfo(f).Length / 1024;
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey())) {
            k.SetValue("DisplayName", LinkName);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "PaintBrush");
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("InstallLocation", Dir);
            // Both strings start uninstall.exe from Dir with /uninstall, which leads to
            // UninstallFromCopy.
            k.SetValue("UninstallString", "\"" + Path.Combine(Dir, "uninstall.exe") + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + Path.Combine(Dir, "uninstall.exe") + "\" /uninstall /quiet");
            k.SetValue("URLInfoAbout", "https://app-info.example");
            // The entry then offers no Modify or Repair, only Uninstall.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
        }
    }

    // One folder's .lnk, or null when the account has no such folder.
    private static string LinkIn(Environment.SpecialFolder folder) {
        try {
            var f = Environment.GetFolderPath(folder);
            return string.IsNullOrEmpty(f) ? null : Path.Combine(f, LinkName + ".lnk");
        } catch (Exception e) {
            Log("no " + folder + " folder: " + e.Message);
            return null;
        }
    }

    private static string StartMenuLink() {
        return LinkIn(Environment.SpecialFolder.Programs);
    }

    private static string DesktopLink() {
        return LinkIn(Environment.SpecialFolder.DesktopDirectory);
    }

    private static void Shortcut(string lnk, string what, string exe, string icon) {
        if (lnk == null) { Log("no " + what + " shortcut: this account has no such folder"); return; }
        try {
            if (Ours(lnk, exe)) Link.Make(lnk, exe, Dir, LinkName, AppId, icon);
        } catch (Exception e) { Log("no " + what + " shortcut (" + lnk + "): " + e.Message); }
    }

    // The desktop shortcut on first install only: later updates keep
    // whatever the desktop has.
    private static void Shortcuts(bool first) {
        var exe = Path.Combine(Dir, ExeName);
        var icon = exe;
        try { icon = StableIcon(exe); }
        catch (Exception e) { Log("icon kept in the app folder: " + e.Message); }
        Shortcut(StartMenuLink(), "Start menu", exe, icon);
        if (first) Shortcut(DesktopLink(), "desktop", exe, icon);
        // tell the shell that associations changed, so the icons are redrawn
        try { SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero); } catch { }
    }

    // A folder holding one .ico each, named after the install folder.
    private static string IconFolder() {
        return Path.Combine(Programs, "PaintBrush icons");
    }

    private static string IconFile() {
        // Named after the install folder: install_dir "PaintBrush" gives "PaintBrush
        // icons\PaintBrush.ico", so installs in different folders keep separate icons.
        return Path.Combine(IconFolder(), Path.GetFileName(Dir) + ".ico");
    }

    // Removes this install's icon, and the icon folder once it is empty.
    // Best-effort.
    private static void DropIcon() {
        try {
            if (File.Exists(IconFile())) File.Delete(IconFile());
            if (Directory.Exists(IconFolder()) && Directory.GetFileSystemEntries(IconFolder()).Length == 0)
                Directory.Delete(IconFolder());
        } catch (Exception e) { Log("icon left (" + IconFolder() + "): " + e.Message); }
    }

    // The .ico the payload carried for this exe, copied to a folder of its
    // own. Falls back to the exe itself.
    private static string StableIcon(string exe) {
        // The icon is looked for beside the exe under the exe's name: "PaintBrush.exe" looks for
        // "PaintBrush.ico".
        var ico = Path.Combine(Dir, Path.GetFileNameWithoutExtension(ExeName) + ".ico");
        if (!File.Exists(ico)) return exe;
        try {
            Directory.CreateDirectory(IconFolder());
            // Copied out of Dir, so the shortcuts' icon path stays valid while Dir is moved aside
            // by the next Swap. Overwriting lets an update bring a new icon.
            File.Copy(ico, IconFile(), true);
            return IconFile();
        } catch (Exception e) { Log("icon kept in the app folder: " + e.Message); return exe; }
    }

    private static bool Ours(string lnk, string exe) {
        if (!File.Exists(lnk)) return true;                       // free: ours to make
        // An existing shortcut is only replaced when it points at this exe, or
        // at an exe of the same name in a folder laid out like this app's;
        // a third party's shortcut of that name is left alone.
        var t = Link.Target(lnk);
        if (string.Equals(t, exe, StringComparison.OrdinalIgnoreCase)) return true;
        bool mine = t.Length > 0
            && string.Equals(Path.GetFileName(t), ExeName, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(Path.Combine(Path.GetDirectoryName(t), "resources", "server", "backend"));
        if (!mine) Log("left as it is: " + lnk + " -> " + t);
        return mine;
    }

    private static int UninstallFromCopy() {
        var ask = "Remove " + AppName + " from this computer?";
        // No is the default button, so pressing Enter alone removes nothing.
        if (!Quiet && Box(() => MessageBox.Show(ask, AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                   MessageBoxDefaultButton.Button2), ask) != DialogResult.Yes)
            return 3;
        // The copy takes this process's pid with it and does the removing
        // once this one has exited.
        string tmp = Path.Combine(Path.GetTempPath(), "PaintBrush-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
        // A copy in %TEMP% does the removing, so uninstall.exe in Dir is not running when Dir is
        // deleted.
        File.Copy(Application.ExecutablePath, tmp, true);
        // The pid lets the copy wait for this process to exit. /quiet is passed along because the
        // copy reads only its own arguments.
        Process.Start(new ProcessStartInfo(tmp, "/uninstall-run " + Process.GetCurrentProcess().Id + (Quiet ? " /quiet" : "")) { UseShellExecute = false });
        return 0;
    }

    private static int Uninstall(int pid) {
        if (pid > 0) {
            try { Process.GetProcessById(pid).WaitForExit(30000); }
            catch (ArgumentException) { }
        }
        while (Running().Count > 0) {
            // A quiet run gets no question and exits with code 4, as a quiet install does.
            if (Quiet) return 4;
            var ask = AppName + " is running. Close it to continue.";
            if (Box(() => MessageBox.Show(ask, AppName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Information),
                    ask) != DialogResult.Retry)
                return 3;
        }
        var exe = Path.Combine(Dir, ExeName);
        foreach (var lnk in new[] { StartMenuLink(), DesktopLink() }) {
            try {
                // only our own shortcut is deleted, never a stranger's
                // shortcut of the same name
                if (lnk != null && File.Exists(lnk) && string.Equals(Link.Target(lnk), exe, StringComparison.OrdinalIgnoreCase)) File.Delete(lnk);
            } catch (Exception e) { Log("shortcut left (" + lnk + "): " + e.Message); }
        }
        DeleteDir(Dir);
        DeleteDir(Dir + ".old");
        DeleteDir(Dir + ".new");
        DropIcon();   // the icon folder too, once everything in it is gone
        // false: a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey(), false);
        Log("uninstalled " + Dir);
        // the copy cannot delete itself while it is running
        Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Application.ExecutablePath + "\"")
                          { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        return 0;
    }

    private static void Log(string m) {
        var line = DateTime.Now.ToString("s") + "  " + m;
        // A log that cannot be written is ignored; Fail and every catch block rely on Log never
        // throwing.
        try { File.AppendAllText(LogFile, line + "\r\n"); } catch { }
    }
}
