/*
 * Finds a signed command-line flashing engine on this PC, checks that it starts and that a device
 * is in USB update mode, and drives it to write and verify a firmware image. FindAll, Find and
 * SearchPc/Walk keep only candidates that pass the StSigner check, and FindAll ranks them by how
 * many RequiredDlls are missing beside the executable. Every engine launch goes through Psi, which
 * redirects both output streams and sets the process error mode that children inherit. Flash
 * extracts the pack's body to a temp file and runs FlashOnce; on a read-back mismatch it runs
 * UnlockAndErase once and retries, giving each stage its own band of the 0-100 progress scale. The
 * driver helpers query pnputil and WMI and can install the DFU driver with elevation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Generic;
using System.Management;
using global::System.Threading.Tasks;
using global::System.Threading;

using global::System.ComponentModel;

namespace SmartClone.Firmware
{
    public static class Stm32Flasher
    {
        /// <summary>
        /// Serves both as the file name searched for on disk and as the name that makes Psi run the
        /// signer check, compared case-insensitively.
        /// </summary>
        const string ExeName = "STM32_Programmer_CLI.exe";

        // Don't let a Win32 error dialog hang a headless child.
        const uint SEM_FAILCRITICALERRORS = 0x0001;
        const uint SEM_NOGPFAULTERRORBOX = 0x0002;
        const uint SEM_NOOPENFILEERRORBOX = 0x8000;
        /// <summary>
        /// SetErrorMode changes the error mode of the calling process, and processes started
        /// afterwards inherit it; the previous mode it returns is ignored.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint SetErrorMode(uint mode);

        // Required beside STM32_Programmer_CLI.exe or it dies at startup with a
        // Win32 error dialog.
        public static readonly string[] RequiredDlls =
        {
            "Qt6Core.dll","Qt6Qml.dll","Qt6SerialPort.dll","Qt6Xml.dll",
            "libcrypto-1_1-x64.dll","libwinpthread-1.dll","libminizip.dll"
        };

        /// <summary>
        /// Checks each RequiredDlls name against the executable's folder, so the count of missing
        /// names becomes the ranking key in FindAll. An exception gives an empty list, the same
        /// result as a folder that holds every DLL.
        /// </summary>
        public static List<string> MissingDlls(string progPath)
        {
            var missing = new List<string>();
            try
            {
                var dir = Path.GetDirectoryName(progPath);
                // A bare file name or a null path has no directory, so nothing is reported
                // missing.
                if (string.IsNullOrEmpty(dir)) return missing;
                foreach (var dll in RequiredDlls)
                    if (!File.Exists(Path.Combine(dir, dll))) missing.Add(dll);
            }
            catch { }
            return missing;
        }

        // ---- candidate discovery (host-side, never touches a device) ----
        static readonly string[] SkipDirs = { "windows", "$recycle.bin", "system volume information",
            "node_modules", @"appdata\local\temp" };

        /// <summary>
        /// Separators are normalised before the existence and duplicate checks, so the same path
        /// written with either slash is added only once; null, empty and nonexistent paths are
        /// dropped.
        /// </summary>
        static void AddCandidate(List<string> list, string p)
        {
            try
            {
                if (string.IsNullOrEmpty(p)) return;
                p = p.Replace('\\', Path.DirectorySeparatorChar);
                if (File.Exists(p) && !list.Contains(p)) list.Add(p);
            }
            catch { }
        }

        // Our private engine folder.
        public static string LocalEngineDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartCloneCS", "engine");

        /// <summary>
        /// MainExe falls back to this path when the supplied one is not on disk, and FindAll adds
        /// it as the third candidate.
        /// </summary>
        public static string LocalCli => Path.Combine(LocalEngineDir, "bin", ExeName);

        // The engine's CLI: the found path, else our private install; null when neither is on disk.
        public static string MainExe(string prog) =>
            !string.IsNullOrEmpty(prog) && File.Exists(prog) ? prog : File.Exists(LocalCli) ? LocalCli : null;

        // The DFU driver installer ST ships with STM32CubeProgrammer
        // (STM32_Programmer/Drivers/DFU_Driver/Driver/).
        public static string DriverInstaller(string prog)
        {
            try
            {
                // Without a path there is no install root to climb from.
                if (string.IsNullOrEmpty(prog)) return null;
                // Two climbs go from root\bin\CLI.exe to root, where the Drivers folder is
                // expected.
                var stm32Dir = Path.GetDirectoryName(Path.GetDirectoryName(prog));
                // The installer is chosen by operating-system bitness, not by the bitness of this
                // process.
                var file = Environment.Is64BitOperatingSystem ? "installer_x64.exe" : "installer_x86.exe";
                var path = Path.Combine(stm32Dir, "Drivers", "DFU_Driver", "Driver", file);
                return File.Exists(path) ? path : null;
            }
            catch { return null; }
        }

        // EVERY installed STM32CubeProgrammer — candidates are sorted by missing
        // support DLLs, so a full install comes before a partial one.
        public const string StSigner = "STMicroelectronics";

        /// <summary>
        /// Candidates are gathered in order: the saved path, the engine folder beside this
        /// application, the private install, then fixed layouts under each program-files and
        /// local-app-data root. After the signer filter, the list is sorted by missing-DLL count.
        /// </summary>
        public static List<string> FindAll(string savedPath)
        {
            var list = new List<string>();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            AddCandidate(list, savedPath);
            AddCandidate(list, Path.Combine(baseDir, "engine", "bin", ExeName));
            AddCandidate(list, LocalCli);

            // A root whose variable is unset is skipped by the check below.
            foreach (var root in new[]{
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetEnvironmentVariable("LOCALAPPDATA")})
            {
                if (string.IsNullOrEmpty(root)) continue;
                // Two fixed install layouts are tried under each root before the broader scan of
                // the ST folder.
                AddCandidate(list, Path.Combine(root, @"STMicroelectronics\STM32Cube\STM32CubeProgrammer\bin", ExeName));
                AddCandidate(list, Path.Combine(root, @"STM32CubeProgrammer\bin", ExeName));
                try
                {
                    // Here continue leaves the try and moves to the next root, skipping only the
                    // vendor scan for this one.
                    var st = Path.Combine(root, "ST");
                    if (!Directory.Exists(st)) continue;
                    // Each vendor folder is searched recursively for folders whose names contain
                    // cubeprogrammer, and the executable is expected in tools\bin below each of
                    // them.
                    foreach (var vendor in Directory.GetDirectories(st))
                        foreach (var cube in Directory.GetDirectories(vendor, "*cubeprogrammer*", System.IO.SearchOption.AllDirectories))
                            AddCandidate(list, Path.Combine(cube, "tools", "bin", ExeName));
                }
                catch { }
            }

            // Anything not signed by STMicroelectronics is refused outright.
            list.RemoveAll(p => !SmartClone.Security.TrustedTool.Ok(p, StSigner));

            // Sort by missing-DLL count.
            list.Sort((a, b) => MissingDlls(a).Count.CompareTo(MissingDlls(b).Count));
            // An empty list means no signed candidate was found; Find turns that into null.
            return list;
        }

        // Deep search for the engine; checks for cancel at every directory entered.
        public static string SearchPc(Func<bool> cancelled, Action<string> progress)
        {
            // Fast path: the first known candidate with every support DLL present is returned.
            // Candidates that lack some DLLs are not returned here, so the deep walk runs instead.
            foreach (var p in FindAll(null))
                if (MissingDlls(p).Count == 0) return p;

            // Well-known folders come first and fixed drive roots after them, each added once, so
            // the likely locations are walked before whole drives.
            var roots = new List<string>();
            foreach (var v in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432", "LOCALAPPDATA", "ProgramData", "USERPROFILE" })
            {
                var r = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(r) && System.IO.Directory.Exists(r) && !roots.Contains(r)) roots.Add(r);
            }
            try
            {
                foreach (var d in System.IO.DriveInfo.GetDrives())
                    if (d.IsReady && d.DriveType == DriveType.Fixed && !roots.Contains(d.RootDirectory.FullName))
                        roots.Add(d.RootDirectory.FullName);
            }
            catch { }

            foreach (var r in roots)
            {
                // Cancellation is checked between roots as well as at each directory inside Walk.
                if (cancelled != null && cancelled()) return null;
                // Walk gives up once depth passes 6, so each root is searched through seven
                // levels: the root and six below it.
                var hit = Walk(r, 0, 6, cancelled, progress);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first directory holding a complete, signed engine. A
        /// folder that throws, such as one that denies access, only ends its own branch.
        /// </summary>
        static string Walk(string dir, int depth, int maxDepth, Func<bool> cancelled, Action<string> progress)
        {
            if (depth > maxDepth) return null;
            if (cancelled != null && cancelled()) return null;
            try
            {
                var low = dir.ToLowerInvariant();
                // Matching is on the lowercased path suffix, so a folder named windows or
                // appdata\local\temp is pruned together with everything beneath it.
                foreach (var s in SkipDirs) if (low.EndsWith(s)) return null;
                var file = Path.Combine(dir, ExeName);
                // signed ST bundles only
                if (File.Exists(file) && MissingDlls(file).Count == 0 &&
                    SmartClone.Security.TrustedTool.Ok(file, StSigner)) return file;
                // Progress is reported only for depths 0 to 2, so the callback stays at the top
                // three levels.
                if (progress != null && depth <= 2) progress(dir);
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    var found = Walk(sub, depth + 1, maxDepth, cancelled, progress);
                    if (found != null) return found;
                }
            }
            catch { }
            // Reached when this subtree held no match, and the caller then tries the next sibling.
            return null;
        }

        /// <summary>
        /// After the sort the first entry has the fewest missing DLLs; the result is null when no
        /// signed candidate exists.
        /// </summary>
        public static string Find(string savedPath)
        {
            var all = FindAll(savedPath);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Psi calls this before every launch. Any failure of the native call is swallowed, and the
        /// launch goes ahead.
        /// </summary>
        public static void SilenceChildErrorDialogs()
        {
            try { SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX); }
            catch { }
        }

        /// <summary>
        /// The signer check runs only when the file name equals ExeName. Both streams are
        /// redirected, so callers must drain both while the child runs, or the child can stall on a
        /// full pipe.
        /// </summary>
        static ProcessStartInfo Psi(string prog, string args)
        {
            // CLI engine only
            if (string.Equals(Path.GetFileName(prog), ExeName, StringComparison.OrdinalIgnoreCase))
                SmartClone.Security.TrustedTool.Require(prog, StSigner, "The firmware update engine");
            // The error mode is set here so the child started from this ProcessStartInfo inherits
            // it.
            SilenceChildErrorDialogs();
            return new ProcessStartInfo(prog, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        // Path to STM32Bootloader.inf if its driver package is on this PC.
        public static string DriverInf(string prog)
        {
            // The inf file is looked for in the same folder as the driver installer.
            var installer = DriverInstaller(prog);
            if (installer == null) return null;
            var inf = Path.Combine(Path.GetDirectoryName(installer), "STM32Bootloader.inf");
            return File.Exists(inf) ? inf : null;
        }

        // Is the ST DFU driver already in place?
        public static bool DfuDriverInstalled()
        {
            // authoritative when a device is present
            if (WindowsDfuDevice() == DfuUsb.Ready) return true;
            // otherwise: is the bootloader package staged in the Windows driver store?
            try
            {
                // pnputil /enum-drivers lists the driver packages in the store; the output is
                // searched for the inf name, ignoring case.
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), "/enum-drivers")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = Process.Start(psi))
                {
                    // The output is read to its end before the wait, so a full pipe cannot block
                    // the child.
                    var text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    return text.IndexOf("stm32bootloader.inf", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        // Install the DFU driver. Runs pnputil elevated so Windows shows its own
        // permission prompt. Returns a human-readable outcome.
        public static bool InstallDfuDriver(string inf, out string message)
        {
            try
            {
                // The inf path is quoted so folders with spaces reach pnputil as one argument.
                var psi = new ProcessStartInfo(
                    System.IO.Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
                    "/add-driver \"" + inf + "\" /install");
                psi.UseShellExecute = true;   // needed for the Windows UAC prompt
                // The runas verb asks for elevation, which is why UseShellExecute is on and no
                // output can be captured, leaving the exit code as the only result.
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit(120000);
                    // A pnputil still running after two minutes is reported as code -1, which
                    // leads to the failure message.
                    var code = p.HasExited ? p.ExitCode : -1;
                    bool ok = code == 0 || code == 3010 || code == 259;   // 3010 = installed, reboot recommended
                    message = ok ? "USB update driver installed"
                        : "USB driver install failed (pnputil code " + code + ")";
                    return ok;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                message = "USB driver install was cancelled at the Windows permission prompt";
                return false;    // user cancelled the UAC prompt
            }
            catch (Exception ex)
            {
                message = "USB driver install failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Absent means no matching PnP entry or a failed query, NoDriver means an entry with no
        /// driver bound, and Ready means one bound.
        /// </summary>
        public enum DfuUsb { Absent, NoDriver, Ready }

        // Windows' own view of the bootloader device: has VID 0483 / PID DF11 got
        // a driver bound (ConfigManagerErrorCode zero and a Service set)?
        public static DfuUsb WindowsDfuDevice()
        {
            try
            {
                bool seen = false;
                // The LIKE pattern matches any device ID that contains the VID/PID pair, so
                // several entries can match; the first one with a driver bound decides.
                using (var s = new ManagementObjectSearcher(
                    @"SELECT ConfigManagerErrorCode, Service FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_0483&PID_DF11%'"))
                    foreach (ManagementObject mo in s.Get())
                    {
                        seen = true;
                        // A missing error code counts as 0, so only Service then decides the
                        // result.
                        uint code = Convert.ToUInt32(mo["ConfigManagerErrorCode"] ?? 0u);
                        var svc = mo["Service"] as string;
                        if (code == 0 && !string.IsNullOrEmpty(svc)) return DfuUsb.Ready;
                    }
                // Entries were found but none had a driver bound, or none matched at all.
                return seen ? DfuUsb.NoDriver : DfuUsb.Absent;
            }
            catch { return DfuUsb.Absent; }
        }

        // Ask the tool for the list of ports it sees. driverMissing = the device is
        // present but Windows has no driver bound to it.
        public static bool CheckDfu(string prog, out string message, out bool engineFailed)
        {
            // Overload for callers that don't need driverMissing; the value is discarded.
            return CheckDfu(prog, out message, out engineFailed, out _);
        }

        public static bool CheckDfu(string prog, out string message, out bool engineFailed, out bool driverMissing)
        {
            engineFailed = false;
            driverMissing = false;
            try
            {
                // The engine is asked to connect on USB1 and list what it finds.
                using (var p = Process.Start(Psi(prog, "-c port=USB1 -l")))
                {
                    // Drain both streams while the child runs.
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    var errTask = p.StandardError.ReadToEndAsync();
                    // After 10 s the child is killed; its pipes then close, which lets both read
                    // tasks finish.
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } }
                    // Stdout is joined before stderr, so the detection below looks at both, not
                    // interleaved.
                    string text = outTask.Result + errTask.Result;
                    // An engine that prints nothing is treated as one that could not start, for
                    // example because of missing support DLLs.
                    if (text.Trim().Length == 0) { engineFailed = true; message = MissingMessage(prog); return false; }
                    // A device counts as detected when the output names STM32 and either
                    // BOOTLOADER (exact case) or DFU (any case).
                    if (text.Contains("STM32") && (text.Contains("BOOTLOADER") || text.ToUpperInvariant().Contains("DFU")))
                    { message = "Device detected in update mode"; return true; }
                    // When the engine lists nothing, Windows' own view of the device picks the
                    // message and sets driverMissing.
                    switch (WindowsDfuDevice())
                    {
                        case DfuUsb.NoDriver:
                            driverMissing = true;
                            message = "The tool is in update mode, but Windows has no USB driver for it (\"STM32 BOOTLOADER\" without a driver)";
                            break;
                        case DfuUsb.Ready:
                            message = "Windows sees the tool in update mode, but the engine couldn't open it — unplug and replug USB, and close STM32CubeProgrammer if it's open";
                            break;
                        default:
                            message = "No device in update mode";
                            break;
                    }
                    return false;
                }
            }
            catch (Win32Exception) { engineFailed = true; message = MissingMessage(prog); return false; }
            catch (Exception ex) { message = "Device check error: " + ex.Message; return false; }
        }

        // Startup inventory: a found engine must answer with real engine output.
        public static bool EngineWorks(string prog, out string detail)
        {
            // Any non-blank output from --version counts as a working engine; the text is not
            // parsed.
            detail = null;
            try
            {
                using (var p = Process.Start(Psi(prog, "--version")))
                {
                    var text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } }
                    // Only whether output exists matters, not its content.
                    if (text.Trim().Length > 0) return true;
                    detail = MissingMessage(prog);
                    return false;
                }
            }
            catch (Win32Exception) { detail = MissingMessage(prog); return false; }
            catch (Exception ex) { detail = ex.Message; return false; }
        }

        /// <summary>
        /// Builds the text shown when the engine cannot run: it lists the missing DLLs when there
        /// are some, and otherwise gives a generic install hint. Both variants end with the engine
        /// folder, or ? when the path has none.
        /// </summary>
        public static string MissingMessage(string prog)
        {
            var missing = MissingDlls(prog);
            var where = "\n\nEngine folder:\n" + (Path.GetDirectoryName(prog) ?? "?");
            if (missing.Count > 0)
                return "The firmware engine cannot start — these support files are missing next to "
                    + ExeName + ":\n\n  " + string.Join("\n  ", missing.ToArray()) + "\n\n"
                    + "Fix it in one of two ways:\n"
                    + "  1. Install STM32CubeProgrammer on this PC (free, from st.com), or\n"
                    + "  2. Copy the whole STM32CubeProgrammer \"bin\" folder into the engine folder below."
                    + where;
            return "The firmware engine did not start, even though its support files seem present.\n\n"
                + "Install STM32CubeProgrammer (free, from st.com) and press LOCATE ENGINE to pick "
                + "its " + ExeName + "." + where;
        }

        // A complete install ships Data_Base next to the bin folder; a copied bin
        // folder doesn't.
        // Logged once per session.
        static volatile bool _dbNoteLogged;

        /// <summary>
        /// Climbs from root\bin\CLI.exe to root\bin and then to root, and checks for
        /// root\Data_Base. Any exception gives false.
        /// </summary>
        public static bool HasDeviceDatabase(string prog)
        {
            try
            {
                var engine = Path.GetDirectoryName(prog);            // ...\bin
                var tools = string.IsNullOrEmpty(engine) ? null : Path.GetDirectoryName(engine);
                return !string.IsNullOrEmpty(tools) && Directory.Exists(Path.Combine(tools, "Data_Base"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Flags the engine's missing-database line so FlashOnce can log it once as info, and
        /// UnlockAndErase and Flash can leave it out of their reports.
        /// </summary>
        static bool IsDatabaseNote(string line)
        {
            return line != null && line.IndexOf("Database cannot be found", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Run one engine command line to completion, both streams captured fully.
        static string RunEngine(string prog, string args, int timeoutMs)
        {
            // Both streams are read asynchronously while the child runs. After the timeout the
            // child is killed, and each read then gets up to 5 s more; a read that doesn't finish
            // adds nothing. The returned text is stdout followed by stderr. A failed start throws
            // to the caller.
            using (var p = System.Diagnostics.Process.Start(Psi(prog, args)))
            {
                var tOut = p.StandardOutput.ReadToEndAsync();
                var tErr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                string all = "";
                try { if (tOut.Wait(5000)) all += tOut.Result; } catch { }
                try { if (tErr.Wait(5000)) all += tErr.Result; } catch { }
                return all;
            }
        }

        // Bounded tail for crash diagnostics.
        const int TailMax = 12;

        /// <summary>
        /// The lock is needed because stderr lines arrive on the event thread while stdout lines
        /// come from the reading loop. Only the last 12 lines are kept, oldest dropped first.
        /// </summary>
        static void KeepTail(List<string> tail, string line)
        {
            lock (tail)
            {
                tail.Add(line);
                if (tail.Count > TailMax) tail.RemoveAt(0);
            }
        }

        // progress: 0-100 · log(message, level) levels: info|success|warning|error|debug
        // Returns null on success, error text on failure.
        public static string Flash(string prog, string fwPath, Action<double, string, string> progress, Action<string, string> log)
        {
            // Only the inner body image of the pack ever reaches the programmer.
            string bodyPath;
            // Only FwLockException is turned into a Blocked result here; any other extraction
            // error leaves Flash as an exception.
            try
            {
                FwInfo info;
                bodyPath = FwLock.ExtractBodyToTemp(fwPath, out info);
            }
            catch (FwLockException ex) { return "Blocked: " + ex.Message; }
            try
            {
                // The first pass maps to 0-45, unlock to 45-60 and the retry pass to 60-100. Prog
                // clamps to 0-100 and scales, so a pass-local 80 becomes 36 on the first pass and
                // 92 on the retry. The lambda captures segLo and segHi, so reassigning them moves
                // every later report.
                double segLo = 0, segHi = 45;   // erase+write band, reflash band below
                Action<double, string, string> Prog = (p, s, ph) =>
                    progress(segLo + Math.Max(0, Math.Min(100, p)) / 100.0 * (segHi - segLo), s, ph);
                // Lets the unlock run at most once, which ends the loop after the second failed
                // pass.
                bool triedUnlock = false;

                for (;;)   // at most two passes: once plain, once after auto-unlock
                {
                    // Fresh lists each pass, so the analysis below sees only the latest attempt.
                    var tail = new List<string>();    // last engine lines = crash diagnostics
                    var errors = new List<string>();  // every flagged line, kept out of any tail
                    string fatal;
                    // Success reports 100 directly on the outer scale, outside any band.
                    if (FlashOnce(prog, bodyPath, Prog, log, tail, errors, out fatal))
                    { progress(100, "Update complete", "done"); return null; }
                    // The engine never ran, so neither a retry nor a tail analysis makes sense.
                    if (fatal != null) return fatal;

                    string[] t;
                    // The tail is copied under its lock and lowercased into one string for the
                    // keyword checks.
                    lock (tail) t = tail.ToArray();
                    string blob = string.Join(" ", t).ToLowerInvariant();

                    // A mismatch counts only when it shows in the last 12 engine lines.
                    if (blob.Contains("mismatch") && !triedUnlock)
                    {
                        // Read protection makes read-back fail.
                        // Recover completely: remove protection, erase, flash fresh, verify.
                        triedUnlock = true;
                        log("Device is protected — auto unlock + erase + reflash…", "warning");
                        // The unlock step's own 0-100 now maps into 45-60, so its report of 2
                        // becomes 45.3.
                        segLo = 45; segHi = 60;
                        Prog(0, "Unlocking chip…", "restart");
                        // Any unlock or erase failure ends the update with that text.
                        var unlockErr = UnlockAndErase(prog, Prog, log);
                        if (unlockErr != null) return unlockErr;
                        // The retry pass maps into 60-100.
                        segLo = 60; segHi = 100;
                        Prog(0, "Flashing fresh…", "restart");
                        // Restarts the loop for the second write and verify pass.
                        continue;
                    }

                    string reason;
                    // A mismatch that remains after the unlock leads to the support message.
                    if (blob.Contains("mismatch"))
                    {
                        reason = "Reflash failed even after unlock. Engine output is in the log — send it to support.";
                        if (!HasDeviceDatabase(prog))
                            log("Engine note: this engine has no Data_Base folder. If unlocking keeps failing, install STM32CubeProgrammer (free, st.com) and pick it with LOCATE ENGINE.", "warning");
                    }
                    else if (blob.Contains("protect"))
                        reason = "Flash is protected on this device (RDP/WRP).";
                    else
                    {
                        // Collected error lines, up to 40, are joined with | into the reason.
                        reason = "Write or verify failed";
                        string[] errs; lock (errors) errs = errors.ToArray();
                        if (errs.Length > 0) reason += "  (" + string.Join(" | ", errs) + ")";
                        else if (!HasDeviceDatabase(prog) && Array.Exists(t, x => IsDatabaseNote(x)))
                            reason += "  (the engine reported nothing except its missing device database — install STM32CubeProgrammer, free from st.com, and pick it with LOCATE ENGINE)";
                    }
                    // surface a bit of the engine output so the log explains what happened
                    for (int i = Math.Max(0, t.Length - 6); i < t.Length; i++)
                    { bool logged; lock (errors) logged = errors.Contains(t[i]); if (!logged) log("Engine: " + t[i], "warning"); }
                    // After the failure reason is set, the last six tail lines not already logged
                    // as errors have been logged as warnings.
                    return reason;
                }
            }
            catch (Exception ex) { return ex.Message; }
            finally { try { File.Delete(bodyPath); } catch { } }
        }

        // Forced unlock + erase. Stops at the first failed step.
        static string UnlockAndErase(string prog, Action<double, string, string> progress, Action<string, string> log)
        {
            try
            {
                // Each step logs its outcome; the first step that fails returns text, and null
                // means the chip was unlocked and erased.
                log("Unlock: removing read protection…", "info");
                // The read-protection option is set and the engine is given two minutes.
                string text = RunEngine(prog, "-c port=USB1 -ob rdp=0xAA", 120000);
                string blob = text.ToLowerInvariant();
                // The uppercase form is tried only when the output mentions error and not 0xaa;
                // the second output then replaces the first.
                if (blob.Contains("error") && !blob.Contains("0xaa"))
                    text = RunEngine(prog, "-c port=USB1 -ob RDP=0xAA", 120000);

                // Report clean lines, without the missing-database note.
                var keep = new List<string>();
                // Splitting on CR and LF separately leaves empty entries for CRLF pairs, and the
                // blank check drops them.
                foreach (var raw in text.Split(new[] { '\r', '\n' }))
                {
                    var l = raw.Trim();
                    if (l.Length == 0 || IsDatabaseNote(l)) continue;
                    keep.Add(l);
                }
                // Only the last three kept lines are logged.
                for (int i = Math.Max(0, keep.Count - 3); i < keep.Count; i++)
                    log("Unlock: " + keep[i], "info");

                // Reports 2 on the unlock band's own scale, which is 45.3 overall.
                progress(2, "Waiting for device…", "init");
                bool dfu = false;
                // Up to 15 polls with 2 s sleeps, about 30 s plus up to 10 s for each CheckDfu
                // run.
                for (int i = 0; i < 15 && !dfu; i++)
                {
                    Thread.Sleep(2000);
                    string m; bool dr;
                    // The message and the driver flag are not used; only the detection result
                    // matters.
                    dfu = CheckDfu(prog, out m, out dr);
                }
                if (!dfu)
                    return "Device did not return after unlock. Re-enter USB UPDATE mode and tap UPDATE again.";
                log("Unlock: device is back in update mode", "success");

                // Reports 10 on the unlock band's scale, which is 46.5 overall.
                progress(10, "Erasing…", "erase");
                // The erase output is not checked; a failed erase shows up in the verify of the
                // retry pass.
                RunEngine(prog, "-c port=USB1 -e all", 180000);
                return null;
            }
            catch (Exception ex)
            {
                return "Unlock failed: " + ex.Message;
            }
        }

        // One write→verify pass. fatal set when the engine could not run at all.
        static bool FlashOnce(string prog, string body, Action<double, string, string> progress, Action<string, string> log, List<string> tail, List<string> errors, out string fatal)
        {
            // fatal stays null unless the engine could not start or printed nothing at all.
            fatal = null;
            // Writes the body, verifies it with -v and starts it with -s, using the same address
            // for the write and the start.
            string args = "-c port=USB1 -w \"" + body + "\" 0x08000000 -v -s 0x08000000";

            bool complete = false;
            // Phase name passed to progress as the third argument: init, erase, write, verify,
            // run, done.
            string git = "init";
            // p only ever rises, so progress never goes backwards within a pass.
            double p = 2;
            progress(p, "Connecting…", "init");

            // The missing-database note doesn't stop the update — log it once
            // as info instead of as an error.
            bool noDb = !HasDeviceDatabase(prog);
            // Every flagged line is logged as an error, but errors keeps at most 40. When there is
            // no Data_Base, the database note is logged once per process as info instead, through
            // the static flag.
            Action<string> engineError = text =>
            {
                if (noDb && IsDatabaseNote(text))
                {
                    if (!_dbNoteLogged)
                    {
                        _dbNoteLogged = true;
                        log("Engine: no device database (Data_Base folder) beside this engine — normal for the bundled engine, the update continues", "info");
                    }
                    return;
                }
                lock (errors) { if (errors.Count < 40) errors.Add(text); }
                log("Engine: " + text, "error");
            };

            using (var proc = new Process())
            {
                proc.StartInfo = Psi(prog, args);

                // Every non-blank stderr line counts as an engine error and also enters the tail.
                proc.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    var t = e.Data.Trim(); if (t.Length == 0) return;
                    KeepTail(tail, t);
                    engineError(t);
                };

                // Psi runs outside this try, so its exceptions reach Flash's catch rather than
                // setting fatal.
                try { proc.Start(); }
                catch (Win32Exception) { fatal = MissingMessage(prog); return false; }
                // Must come after Start; it begins the asynchronous stderr reads that raise the
                // event above.
                proc.BeginErrorReadLine();

                string line;
                // Picks up a 1-3 digit percentage anywhere in a line, such as 40 %.
                var pct = new Regex(@"(\d{1,3})\s*%");
                int lastPct = -1;
                // Counts stdout lines, including blank ones, to tell a silent engine from a failed
                // run.
                int seen = 0;

                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    seen++;
                    var t = line.Trim();
                    var low = t.ToLowerInvariant();
                    if (low.Length == 0) continue;

                    KeepTail(tail, t);

                    string label = null;
                    double target = -1;

                    // The first matching keyword sets the phase and a floor for p; erasing and
                    // writing only switch when not already in that phase.
                    if (low.Contains("erasing") && git != "erase") { git = "erase"; label = "Preparing…"; target = 5; }
                    else if ((low.Contains("download in progress") || low.Contains("memory programming") || (low.Contains("writing") && git != "write"))) { git = "write"; label = "Writing…"; target = 30; }
                    else if (low.Contains("verifying") || low.Contains("read memory")) { git = "verify"; label = "Verifying…"; target = 80; }
                    else if (low.Contains("file download complete"))
                        { git = "verify"; label = "Finalizing…"; target = 90; }
                    // "Verified successfully" and "application is running" both mean
                    // the image is written AND checked — either one completes the run.
                    else if (low.Contains("verified successfully")) { complete = true; git = "run"; label = "Verified!"; target = 95; }
                    else if (low.Contains("running") || low.Contains("application is running")) { complete = true; git = "done"; label = "Starting…"; target = 100; }

                    // The floor applies only upward, since p never decreases.
                    if (target > p) p = target;

                    var m = pct.Match(line);
                    int v;
                    // Repeated or out-of-range percentages are ignored. In the write phase, 40%
                    // gives 30 + 40*50/100 = 50; in verify, 100% gives 95. In other phases the
                    // value leaves p unchanged.
                    if (m.Success && int.TryParse(m.Groups[1].Value, out v) && v <= 100 && v != lastPct)
                    {
                        lastPct = v;
                        double local = p;
                        if (git == "erase") local = 5 + v * 25 / 100.0;
                        else if (git == "write") local = 30 + v * 50 / 100.0;
                        else if (git == "verify") local = 80 + v * 15 / 100.0;
                        if (local > p) p = local;
                    }

                    // Called for every non-blank line, with a null label when no phase keyword
                    // matched.
                    progress(p, label, git);

                    // Stdout lines with error, unless they also mention warning or no stm32, count
                    // as engine errors too.
                    if (low.Contains("error") && !low.Contains("warning") && !low.Contains("no stm32"))
                        engineError(t);
                }

                // Stdout has closed; the child gets 15 s more to exit before it is killed.
                if (!proc.WaitForExit(15000))
                {
                    try { proc.Kill(); } catch { }
                }

                // A zero exit after some output counts as success even without the completion
                // markers.
                if (proc.HasExited && proc.ExitCode == 0 && seen > 0)
                    complete = true;

                // No stdout at all and no success means the engine never really ran, so fatal
                // carries the start-failure message.
                if (!complete && seen == 0) { fatal = MissingMessage(prog); return false; }
            }

            // False with fatal null sends Flash to its tail analysis and possible unlock.
            return complete;
        }
    }
}
