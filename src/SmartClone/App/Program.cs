using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace SmartClone.App;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Before anything else, so unhandled exceptions are caught instead of taking the
        // process down.
        CrashGuard.Install();

        // Automation/screenshot runs skip the single-instance message, the splash and
        // registration.
        bool smoke = Array.FindIndex(args, a => a != null
            && a.StartsWith("--shot=", StringComparison.Ordinal)) >= 0;

        // When started as the downloaded installer, collect the installed copies it should
        // replace before touching the mutex.
        string me = ThisExe();
        bool fromInstaller = IsDownloadedSetup(me);
        var copies = fromInstaller ? InstalledCopies(me) : new List<string>();

        // `--restart-after <pid>`: wait for the previous process to exit first.
        int ra = Array.IndexOf(args, "--restart-after");
        if (ra >= 0 && ra + 1 < args.Length && int.TryParse(args[ra + 1], out int waitPid))
        {
            try { using var p = Process.GetProcessById(waitPid); p.WaitForExit(15000); }
            catch { /* already gone */ }
        }

        // Single-instance guard via a named mutex. The installer waits longer for a running
        // copy to go away.
        bool first;
        using var appMutex = new Mutex(false, @"BRASALIA_SmartClone_CS_single");
        try { first = appMutex.WaitOne(fromInstaller ? 30000 : 0); }
        catch (AbandonedMutexException) { first = true; }   // a crashed copy's lock is ours now
        if (!first && !smoke)
        {
            MessageBox.Show("BRASALIA Repair Hub is already running.", "BRASALIA Repair Hub",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Replace every older installed copy before building a single control.
            if (fromInstaller)
                ReplaceInstalledCopies(me, copies);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Read the sound setting straight from disk before any form exists.
            var startupSettings = new Settings();
            Sounds.Enabled = startupSettings.GetBool("sounds", true);

            // Branded splash first.
            if (!smoke && Array.IndexOf(args, "--nosplash") < 0)
                SplashForm.Run();

            // Registration runs after the splash; declining it ends the app.
            if (!smoke && !Register.EnsureRegistered()) return;

            var form = new MainForm(args);
            form.Show();
            Application.Run();
        }
        finally
        {
            try { appMutex.ReleaseMutex(); } catch (ApplicationException) { /* not ours */ }
        }
    }

    private static string ThisExe() =>
        Environment.ProcessPath ?? Application.ExecutablePath;

    /// <summary>The installer names itself SmartClone_Setup_&lt;ver&gt;.exe.</summary>
    private static bool IsDownloadedSetup(string path) =>
        Path.GetFileName(path ?? "").StartsWith(
            "SmartClone_Setup_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every installed SmartClone.exe worth replacing, discovered from where an install
    /// actually lives rather than a fixed guess. Best-effort and any failure is skipped.
    /// </summary>
    private static List<string> InstalledCopies(string me)
    {
        var found = new List<string>();

        // A running copy IS an install, whatever its path.
        try
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("SmartClone"))
            {
                if (p.Id == self) continue;
                try { Add(p.MainModule?.FileName, me, found); } catch { /* access denied */ }
            }
        }
        catch { /* nothing running, or the list is unavailable */ }

        // The fixed install folders.
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "BRASALIA", "Smart Clone", "SmartClone.exe"), me, found);
        string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (!string.IsNullOrEmpty(pf86))
            Add(Path.Combine(pf86, "BRASALIA", "Smart Clone", "SmartClone.exe"), me, found);

        // The App Paths registration (default value = full exe path).
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\SmartClone.exe");
            Add(k?.GetValue("") as string, me, found);
        }
        catch { /* a normal process may not be able to read it */ }

        // The shortcut targets — what the Start menu item and the desktop icon launch.
        var lnks = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                         "Smart Clone", "Smart Clone.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                         "Smart Clone", "Smart Clone.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         "Smart Clone.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                         "Smart Clone.lnk"),
        };
        foreach (var l in lnks) Add(ShortcutTarget(l), me, found);

        // Copies left in the user's Downloads folder. Unrelated SmartClone*.exe files are
        // skipped by the IsOurApp check in ReplaceInstalledCopies rather than here.
        string downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads))
        {
            try
            {
                foreach (var f in Directory.GetFiles(downloads, "SmartClone*.exe"))
                    Add(f, me, found);
            }
            catch { /* unreadable folder */ }
        }

        // A copy run straight from the desktop.
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         "SmartClone.exe"), me, found);

        return found;
    }

    /// <summary>"Smart Clone.lnk" → the exe it launches, by reading the link's TargetPath.
    /// WScript.Shell is driven late-bound.</summary>
    private static string? ShortcutTarget(string lnk)
    {
        try
        {
            if (!File.Exists(lnk)) return null;
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return null;
            object shell = Activator.CreateInstance(t)!;
            object sc = t.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { lnk })!;
            return sc.GetType().InvokeMember("TargetPath",
                BindingFlags.GetProperty, null, sc, null) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// SmartClone's own product and company on the file — so a customer's unrelated tool
    /// that happens to be called SmartClone.exe is never overwritten.
    /// </summary>
    private static bool IsOurApp(string path)
    {
        try
        {
            // The path ends up in a cmd.exe argument line, so characters cmd would parse
            // must never get as far as the replace step.
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (path.IndexOfAny(new[] { '%', '"', '&', '^', '|', '<', '>' }) >= 0) return false;

            var v = FileVersionInfo.GetVersionInfo(path);
            var me = FileVersionInfo.GetVersionInfo(ThisExe());
            return !string.IsNullOrEmpty(me.ProductName)
                && v.ProductName == me.ProductName
                && v.CompanyName == me.CompanyName;
        }
        catch { return false; }
    }

    /// <summary>
    /// Put this copy over every older installed instance. A locked/in-use file is retried
    /// briefly; what still can't be written is copied by an elevated cmd.exe.
    /// </summary>
    private static void ReplaceInstalledCopies(string me, List<string> targets)
    {
        var needElevation = new List<string>();
        foreach (var dest in targets)
        {
            if (!IsOurApp(dest) || !OlderThanThis(dest)) continue;
            if (!CopyOver(me, dest)) needElevation.Add(dest);
        }

        // One elevated copy per remaining target, waited on before moving on.
        foreach (var dest in needElevation)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c copy /Y " + Quote(me) + " " + Quote(dest),
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using var p = Process.Start(psi);
                p?.WaitForExit(20000);
            }
#pragma warning disable ERP022 // declined UAC / no elevation: the installer remains the fallback
            catch { /* declined or unavailable: the installer remains the fallback */ }
#pragma warning restore ERP022
        }
    }

    private static string Quote(string path) => "\"" + path + "\"";

    /// <summary>Only ever replaces an OLDER copy. A version that won't resolve on either
    /// side is treated as "not older" and left alone.</summary>
    private static bool OlderThanThis(string path)
    {
        try
        {
            var v = FileVersionInfo.GetVersionInfo(path);
            var me = FileVersionInfo.GetVersionInfo(ThisExe());
            if (System.Version.TryParse(v.FileVersion, out var a)
                && System.Version.TryParse(me.FileVersion, out var b))
                return a < b;
        }
        catch { /* treat as "not older" */ }
        return false;
    }

    private static bool CopyOver(string me, string target)
    {
        for (int i = 0; i < 20; i++)   // 5 s, for a copy whose process is still exiting
        {
            try { File.Copy(me, target, overwrite: true); return true; }
            catch (IOException) { Thread.Sleep(250); }            // locked/in use: still running
            catch (UnauthorizedAccessException) { return false; }  // needs elevation
            catch { return false; }
        }
        return false;
    }

    private static void Add(string? path, string me, List<string> acc)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { path = Path.GetFullPath(path); } catch { return; }
        if (string.Equals(path, me, StringComparison.OrdinalIgnoreCase)) return;
        foreach (var f in acc)
            if (string.Equals(f, path, StringComparison.OrdinalIgnoreCase)) return;
        if (!File.Exists(path)) return;
        acc.Add(path);
    }
}
