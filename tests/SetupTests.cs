/*
 * Each test gets a fresh temp root holding its own home and temp folder, and Run points HOME and
 * TMPDIR there, so every file the installer writes lands where the path properties below expect
 * it. The tests then check the app folder, the shortcut through Link.Target, the icon, the log and
 * mono's registry file for the uninstall entry. They also use the exit codes, and whether the app
 * was opened, which is seen in the command lines listed under /proc. Dispose kills whatever still
 * runs from the root before deleting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Runs the built setup.exe and uninstall.exe under mono as a user would, each test with a home
// and temp folder of its own, and reads what they leave there.
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// Climbs four folders from the test assembly's folder to the repository root, from which the
    /// Debug build of setup.exe and stubs/ are found.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Setup = Path.Combine(Repo, "src/bin/Debug/net48/setup.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("setup-test-").FullName;

    private string Home => Path.Combine(root, "home");
    private string Temp => Path.Combine(root, "tmp");
    /// <summary>
    /// These are the expected locations, all under Home; Run removes XDG_DATA_HOME so that a value
    /// from the test runner's environment cannot move them.
    /// </summary>
    private string Programs => Path.Combine(Home, ".local/share/Programs");
    private string Dir => Path.Combine(Programs, "PaintBrush");
    private string Exe => Path.Combine(Dir, "PaintBrush.exe");
    private string DesktopLink => Path.Combine(Home, "Desktop/PaintBrush.lnk");
    private string Icon => Path.Combine(Programs, "PaintBrush icons/PaintBrush.ico");
    /// <summary>
    /// Read afresh on each use, so an assertion after a later run sees what that run appended; it
    /// throws if no log was written.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(Temp, "PaintBrush-setup.log"));
    /// <summary>
    /// Mono keeps the registry as files under HOME, one values.xml per key; this is the uninstall
    /// key named by the app id.
    /// </summary>
    private string Entry => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/com.paintbrush.app/values.xml");

    public SetupTests() {
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        Directory.CreateDirectory(Temp);
    }

    public void Dispose() {
        StopAll();
        Directory.Delete(root, true);
    }

    [Fact]
    public void InstallUnpacksRegistersMakesShortcutsAndOpensTheApp() {
        Assert.Equal(0, Run(Setup));
        Assert.True(File.Exists(Path.Combine(Dir, "uninstall.exe")));
        // The ".new" folder must be gone once an install has finished.
        Assert.False(Directory.Exists(Dir + ".new"));
        Assert.Equal("{\"app_id\": \"com.paintbrush.app\", \"version\": \"1.0.0\"}", File.ReadAllText(Path.Combine(Dir, "install.json")));
        var entry = Values();
        Assert.Equal("PaintBrush", entry["DisplayName"]);
        Assert.Equal("1.0.0", entry["DisplayVersion"]);
        Assert.Equal(Dir, entry["InstallLocation"]);
        Assert.Equal("\"" + Path.Combine(Dir, "uninstall.exe") + "\" /uninstall", entry["UninstallString"]);
        Assert.Equal(Exe, Link.Target(DesktopLink));
        Assert.True(File.Exists(Icon));
        Assert.Contains("installed 1.0.0 in " + Dir, Log);
        Assert.True(Opened());
    }

    [Fact]
    public void QuietInstallRefusesWhileTheAppRunsAndOtherwiseInstallsWithoutOpeningIt() {
        using (var app = RunFromDir()) {
            // Exit code 4 means the install was refused because a program runs from Dir.
            Assert.Equal(4, Run(Setup, "/quiet"));
            app.Kill();
        }
        Assert.Contains("not installed: PaintBrush is running from " + Dir, Log);
        Assert.False(File.Exists(Path.Combine(Dir, "install.json")));
        Assert.False(File.Exists(Entry));

        Assert.Equal(0, Run(Setup, "/S"));
        Assert.True(File.Exists(Path.Combine(Dir, "install.json")));
        Assert.False(Opened());
    }

    [Fact]
    public void InstallOverAnEarlierCopyReplacesItAndBringsNoRemovedDesktopShortcutBack() {
        Assert.Equal(0, Run(Setup, "/quiet"));
        File.WriteAllText(Path.Combine(Dir, "from-the-earlier-copy.txt"), "");
        File.Delete(DesktopLink);
        Assert.Equal(0, Run(Setup, "/quiet"));
        Assert.True(File.Exists(Exe));
        Assert.False(File.Exists(Path.Combine(Dir, "from-the-earlier-copy.txt")));
        // Replacing an earlier copy must not leave a ".old" folder behind.
        Assert.False(Directory.Exists(Dir + ".old"));
        // A desktop shortcut the user removed stays removed after a reinstall.
        Assert.False(File.Exists(DesktopLink));
    }

    [Fact]
    public void AStrangersShortcutIsLeftAndOneToAFolderLaidOutLikeOursIsMadeAgain() {
        var other = Path.Combine(root, "other");
        // The stranger's shortcut has another target folder and app id, and setup and uninstall
        // must leave its bytes untouched.
        Link.Make(DesktopLink, Path.Combine(other, "PaintBrush.exe"), other, "PaintBrush", "another.app", "");
        var strangers = File.ReadAllBytes(DesktopLink);
        Assert.Equal(0, Run(Setup, "/quiet"));
        Assert.Equal(strangers, File.ReadAllBytes(DesktopLink));
        Uninstall();
        Assert.Equal(strangers, File.ReadAllBytes(DesktopLink));

        // Once the other folder has the resources/server/backend layout, the shortcut is treated
        // as one to replace and now points to Exe.
        Directory.CreateDirectory(Path.Combine(other, "resources", "server", "backend"));
        Assert.Equal(0, Run(Setup, "/quiet"));
        Assert.Equal(Exe, Link.Target(DesktopLink));
    }

    [Fact]
    public void UpdateOpensTheAppAgainWhenItFailsAndStopsWhatStillRunsFromTheFolder() {
        Assert.Equal(0, Run(Setup, "/quiet"));
        // The named process is still there: under mono the wait for it ends at once.
        using (var caller = Process.Start("sleep", "60")) {
            // The pid after /update names the process to wait for; it is still alive, so the
            // update fails with 1 and opens the installed app again.
            Assert.Equal(1, Run(Setup, "/update", caller.Id.ToString()));
            caller.Kill();
        }
        Assert.Contains("PaintBrush could not be installed: PaintBrush did not close.", Log);
        Assert.True(Opened());
        StopAll();

        // The named process has gone; a program from the folder outlasts its 20 seconds.
        var gone = Process.Start("true");
        gone.WaitForExit();
        using (var app = RunFromDir()) {
            Assert.Equal(0, Run(Setup, "/update", gone.Id.ToString()));
            // Setup must have stopped the program running from Dir, so it ends within five
            // seconds.
            Assert.True(app.WaitForExit(5000));
        }
        Assert.Contains("stopping PaintBrush", Log);
        Assert.True(File.Exists(Path.Combine(Dir, "install.json")));
        Assert.True(Opened());
    }

    [Fact]
    public void UninstallAsksFirstAndQuietlyRemovesEverythingAndThenItsOwnCopy() {
        Assert.Equal(0, Run(Setup, "/quiet"));
        // Nobody can answer the question under mono, and no is the answer.
        Assert.Equal(3, Run(Path.Combine(Dir, "uninstall.exe")));
        Assert.True(File.Exists(Exe));

        // A leftover ".old" folder is removed by the uninstall too.
        Directory.CreateDirectory(Dir + ".old");
        Uninstall();
        Assert.Contains("uninstalled " + Dir, Log);
        Assert.False(Directory.Exists(Dir));
        Assert.False(Directory.Exists(Dir + ".old"));
        Assert.False(File.Exists(DesktopLink));
        Assert.False(Directory.Exists(Path.GetDirectoryName(Icon)));
        Assert.False(File.Exists(Entry));
    }

    [Fact]
    public void APackageWithoutTheExeOrWithAnEntryOutsideItsFolderOrSettingsIsRefused() {
        // Renaming the "version=" key leaves the settings without a version; both strings have the
        // same length, so the file keeps its size and offsets.
        Assert.Equal(1, Run(Patched("\nversion=", "\nversio_="), "/quiet"));
        Assert.Contains("could not be installed: setup.txt: version", Log);
        Assert.Equal(1, Run(Patched("PaintBrush/PaintBrush.exe", "PaintBrush/PaintBrush.txt"), "/quiet"));
        Assert.Contains("this installer is damaged (it holds no PaintBrush.exe)", Log);
        Assert.Equal(1, Run(Patched("PaintBrush/PaintBrush.ico", "PaintBrush/../../Evil.ico"), "/quiet"));
        Assert.Contains("a file in the package points outside its folder: PaintBrush/../../Evil.ico", Log);
        Assert.False(File.Exists(Path.Combine(Home, ".local/share/Evil.ico")));
        Assert.False(Directory.Exists(Dir));
    }

    [Fact]
    public void AnotherAppIdLogsUnderItsOwnName() {
        // Both ids have 18 characters; the log name shows the space as an underscore.
        Assert.Equal(0, Run(Patched("com.paintbrush.app", "org.x app.paintapp"), "/quiet"));
        Assert.Contains("installed 1.0.0 in " + Dir, File.ReadAllText(Path.Combine(Temp, "PaintBrush-setup-org.x_app.paintapp.log")));
        Assert.False(File.Exists(Path.Combine(Temp, "PaintBrush-setup.log")));
    }

    // Runs exe under mono with this test's home and temp folder, and stubs/ on PATH.
    private int Run(string exe, params string[] args) {
        // UseShellExecute must be false for ArgumentList and Environment to take effect.
        var start = new ProcessStartInfo("mono") { UseShellExecute = false };
        start.ArgumentList.Add(exe);
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["HOME"] = Home;
        start.Environment["TMPDIR"] = Temp;
        start.Environment.Remove("XDG_DATA_HOME");
        // stubs/ comes first, so its programs are found before any of the same name further along
        // PATH.
        start.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + start.Environment["PATH"];
        using (var p = Process.Start(start)) {
            // After two minutes the assertion fails instead of letting the test hang.
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    // The quiet uninstall, and the wait for its copy in the temp folder to finish and be deleted.
    private void Uninstall() {
        Assert.Equal(0, Run(Path.Combine(Dir, "uninstall.exe"), "/uninstall", "/quiet"));
        // Polls for up to 100 × 200 ms = 20 seconds while the temp copy of the uninstaller still
        // exists.
        for (int i = 0; i < 100 && Directory.GetFiles(Temp, "PaintBrush-uninstall-*.exe").Length > 0; i++)
            System.Threading.Thread.Sleep(200);
        Assert.Empty(Directory.GetFiles(Temp, "PaintBrush-uninstall-*.exe"));
    }

    // A native program running from Dir as PaintBrush.exe: the only kind mono sees there.
    private Process RunFromDir() {
        Directory.CreateDirectory(Dir);
        // Overwrites, since an install may already have put PaintBrush.exe there.
        File.Copy("/bin/sleep", Exe, true);
        return Process.Start(Exe, "60");
    }

    // setup.exe with a string of its settings or package changed for another of the same length.
    private string Patched(string from, string to) {
        var bytes = File.ReadAllBytes(Setup);
        byte[] f = Encoding.ASCII.GetBytes(from), t = Encoding.ASCII.GetBytes(to);
        // Checks that the string is there, so a test cannot pass against an unchanged setup.exe;
        // the ASCII decoding turns any non-ASCII byte into '?', so only ASCII strings can be
        // matched.
        Assert.Contains(from, Encoding.ASCII.GetString(bytes));
        // Each pass overwrites the first occurrence still left, so every copy in the file gets
        // replaced.
        for (int i; (i = bytes.AsSpan().IndexOf(f)) >= 0; ) t.CopyTo(bytes, i);
        // A unique name lets several patched installers sit in the same root.
        var exe = Path.Combine(root, Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(exe, bytes);
        return exe;
    }

    private Dictionary<string, string> Values() {
        // Each value element carries its name in an attribute and its data as text.
        return XDocument.Load(Entry).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
    }

    // Whether the installed app was started; it runs under mono with its path on the command line.
    private bool Opened() {
        // Looks for up to 25 × 200 ms = 5 seconds, since the app is started asynchronously.
        for (int i = 0; i < 25; i++) {
            if (Commands().Any(c => c.Value.Contains(Exe))) return true;
            System.Threading.Thread.Sleep(200);
        }
        return false;
    }

    private void StopAll() {
        // Anything whose command line mentions root was started by this test; a process that has
        // already gone throws, and that is ignored.
        foreach (var c in Commands().Where(c => c.Value.Contains(root)))
            try { Process.GetProcessById(c.Key).Kill(); } catch { }
    }

    private static Dictionary<int, string> Commands() {
        var all = new Dictionary<int, string>();
        // Only numeric /proc entries are processes; cmdline holds the arguments separated by NULs,
        // so Contains still finds a path inside it, and unreadable entries are skipped.
        foreach (var d in Directory.GetDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(d), out var pid))
                try { all[pid] = File.ReadAllText(Path.Combine(d, "cmdline")); } catch { }
        return all;
    }
}
