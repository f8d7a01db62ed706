/*
 * Catches exceptions that would otherwise end the app, from the UI thread, other threads and
 * unobserved tasks, and turns each into a report file in a crash subfolder of the settings folder.
 * Install wires the handlers once. UI and background errors go through Handle, which writes the
 * report and then shows a recovery dialog; task errors are only written. Write names each report
 * with a fresh id, trims the folder to the newest twenty reports and starts a scrubbed background
 * upload when an upload address is set. Each step catches its own failures, so a failing disk,
 * network or dialog does not raise a second exception from the handler.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SmartClone.App;

/// <summary>Last-resort crash safety net. Writes a timestamped report for support, shows the user a calm recovery
/// dialog with the error id, and keeps the app's settings untouched.</summary>
public static class CrashGuard
{
    public static string LogDir
    {
        get
        {
            var dir = Path.Combine(Settings.Dir, "crash");
            // The folder is created on every read. If creation fails, the path is still returned,
            // and the later write fails inside Write's own catch.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }

    /// <summary>
    /// _installed makes Install idempotent. _inHandler blocks re-entry while Handle runs, for
    /// example when another exception arrives while the recovery dialog's modal loop is pumping
    /// messages.
    /// </summary>
    private static bool _installed, _inHandler;

    /// <summary>Wire the UI-thread, background-thread and async-task handlers. Safe to call once, before Application.Run.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // CatchException sends UI-thread exceptions to ThreadException instead of the default
        // error dialog. WinForms accepts this setting only before the first window is created, so
        // Install must run before Application.Run.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => Handle(e.Exception, "ui");
        // ExceptionObject need not be an Exception. In that case the cast yields null and the
        // report says unknown error. The runtime still ends the process after this event returns.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Handle(e.ExceptionObject as Exception, "background");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            // Marking the exception observed stops it from being escalated. These exceptions are
            // raised from the finalizer thread, so only a report is written and no dialog is
            // shown.
            e.SetObserved();
            Write(e.Exception, "task");
        };
    }

    /// <summary>
    /// Ids take the form SC-yyyyMMdd-HHmmss-XXXX: local time plus the first four hex digits of a
    /// new GUID in upper case. Two crashes in the same second therefore usually get different
    /// names. Prune's SC-*.txt pattern matches these names.
    /// </summary>
    private static string NewId() => "SC-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
        Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();

    /// <summary>
    /// Returns the full path of the written report, or null when building or writing it fails. The
    /// file is written before pruning and uploading, so the local copy exists whatever those later
    /// steps do.
    /// </summary>
    private static string Write(Exception? ex, string source)
    {
        var id = NewId();
        try
        {
            var file = Path.Combine(LogDir, id + ".txt");
            var sb = new StringBuilder();
            sb.AppendLine("BRASALIA Repair Hub crash report");
            sb.AppendLine("id       : " + id);
            sb.AppendLine("when     : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("source   : " + source);
            sb.AppendLine("app      : BRASALIA Repair Hub 2.2");
            sb.AppendLine("windows  : " + Environment.OSVersion + "  (" + (IntPtr.Size == 8 ? "64-bit" : "32-bit") + ")");
            sb.AppendLine("clr      : " + Environment.Version);
            sb.AppendLine();
            // Exception.ToString carries the type, message, stack trace and inner exceptions. A
            // null exception becomes the fixed text instead.
            sb.AppendLine(ex?.ToString() ?? "unknown error");
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
            // Pruning runs after the new file exists, so the twenty files kept include this
            // report.
            Prune(20);
            // The raw text is passed on here. Scrub is applied only to the uploaded copy, so the
            // local file keeps real paths and names.
            TryUpload(id, source, sb.ToString());
            return file;
        }
        catch { return null; }
    }

    /// <summary>Best-effort, fire-and-forget: ship the report to the crash board. Empty UploadUrl = the app only
    /// writes the local log. Scrubs the user's folder/name/PC name, runs on a background thread with a hard timeout,
    /// swallows every failure — this sits on the crash path and must never throw or block long.</summary>
    private const string UploadUrl = "https://crash-board.example/api/error";
    private const string UploadKey = "<INGEST_KEY>";
    /// <summary>
    /// One client is shared by all uploads. Its 20-second timeout limits how long an upload can
    /// hold a thread-pool thread.
    /// </summary>
    private static readonly System.Net.Http.HttpClient UpHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The profile folder is replaced before the user name because the folder path usually contains
    /// the name: a home such as C:\Users\&lt;name&gt; becomes &lt;user-home&gt; as a whole rather
    /// than C:\Users\&lt;user&gt;. Names shorter than three characters are left alone, so short
    /// letter runs elsewhere in the report stay intact. On any failure, the text is returned as
    /// replaced up to that point.
    /// </summary>
    private static string Scrub(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        try
        {
            var user = Environment.UserName; var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home)) s = s.Replace(home, "<user-home>");
            if (!string.IsNullOrEmpty(user) && user.Length >= 3) s = s.Replace(user, "<user>");
            s = s.Replace(Environment.MachineName, "<pc>");
        }
        catch { }
        return s;
    }

    private static void TryUpload(string id, string source, string report)
    {
        if (string.IsNullOrEmpty(UploadUrl)) return;          // no board configured — local log only
        string body;
        try
        {
            // The body is a single JSON object assembled by hand. Any failure while building it
            // drops the upload and leaves only the local log.
            body = "{\"id\":" + SmartClone.Hex.MiniJson.Str(id) +
                ",\"app\":" + SmartClone.Hex.MiniJson.Str("BRASALIA Repair Hub 2.2 (20261201)") +
                ",\"source\":" + SmartClone.Hex.MiniJson.Str(source) +
                ",\"os\":" + SmartClone.Hex.MiniJson.Str(Environment.OSVersion.ToString()) +
                ",\"when\":" + SmartClone.Hex.MiniJson.Str(DateTime.UtcNow.ToString("o")) +
                ",\"report\":" + SmartClone.Hex.MiniJson.Str(Scrub(report)) + "}";
        }
        catch { return; }
        // Sending runs on a thread-pool thread so the crash path returns at once. Blocking on
        // SendAsync ties up only that pool thread, and at most for the client's timeout.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, UploadUrl);
                // The ingest header is added only when a key is set.
                if (!string.IsNullOrEmpty(UploadKey)) req.Headers.TryAddWithoutValidation("x-ingest-key", UploadKey);
                req.Content = new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json");
                UpHttp.SendAsync(req).GetAwaiter().GetResult();
            }
            catch { }
        });
    }

    /// <summary>
    /// Keeps the newest reports by last-write time. After sorting newest first, every file from
    /// index keep onward is deleted, each delete guarded on its own so one locked file does not
    /// stop the rest. With 23 reports and keep = 20, the three oldest are removed.
    /// </summary>
    private static void Prune(int keep)
    {
        try
        {
            var files = new DirectoryInfo(LogDir).GetFiles("SC-*.txt");
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = keep; i < files.Length; i++) try { files[i].Delete(); } catch { }
        }
        catch { }
    }

    public static void Handle(Exception ex, string source)
    {
        // A call arriving while another is in progress returns at once, so nested failures cannot
        // stack dialogs or recurse. The finally block clears the flag even when the dialog throws.
        if (_inHandler) return;
        _inHandler = true;
        try
        {
            var file = Write(ex, source);
            // The shown id is the report's file name without .txt, which matches the id inside the
            // report. When Write returned null, SC-unknown is shown instead.
            var id = Path.GetFileNameWithoutExtension(file ?? "SC-unknown");
            var summary = ex == null ? "Unknown error" : ex.GetType().Name + ": " + ex.Message;
            ShowDialog(id, summary, ex == null ? "" : ex.ToString(), file);
        }
        catch { /* the crash guard must never itself crash */ }
        finally { _inHandler = false; }
    }

    /// <summary>
    /// Builds a modal themed window with the id, a one-line summary, the full exception text, and
    /// buttons to close, copy the report or open the log folder. If building or showing the window
    /// throws, a plain message box with the summary and saved path is tried instead.
    /// </summary>
    private static void ShowDialog(string id, string summary, string details, string path)
    {
        try
        {
            using var f = new Form
            {
                Text = "BRASALIA Repair Hub — something went wrong",
                Size = new Size(640, 460),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Theme.Bg, ForeColor = Theme.Fg, Font = Theme.UI,
                MinimizeBox = false, AutoScaleDimensions = Theme.AutoScaleDims, AutoScaleMode = AutoScaleMode.Dpi
            };
            Brand.Apply(f);
            f.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 4, BackColor = Theme.Error });

            var head = new Label
            {
                Dock = DockStyle.Top, Height = 78, ForeColor = Theme.Fg, Font = Theme.Big,
                Padding = new Padding(16, 12, 16, 0),
                Text = "BRASALIA Repair Hub hit an unexpected error.\nYour work is not lost — the app keeps running where it can.\nError id: " + id
            };
            var sum = new Label
            {
                Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Error, Font = Theme.UIBold,
                Padding = new Padding(16, 0, 16, 0), Text = summary, AutoEllipsis = true
            };
            var det = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, BackColor = Theme.HexBg, ForeColor = Theme.Muted, Font = Theme.MonoSm,
                Text = (details ?? "").Replace("\n", "\r\n")
            };
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8, 8, 12, 0), BackColor = Theme.Bg
            };
            var close = new ToolButton { Text = "CLOSE", Kind = "ghost", Width = 100 };
            close.Click += (s, e) => f.Close();
            var open = new ToolButton { Text = "OPEN LOG FOLDER", Kind = "ghost", Width = 150 };
            open.Click += (s, e) =>
            {
                // UseShellExecute lets the shell open the folder path in the file browser.
                // Failures are ignored.
                try { Process.Start(new ProcessStartInfo(LogDir) { UseShellExecute = true }); } catch { }
            };
            var copy = new ToolButton { Text = "COPY REPORT", Kind = "primary", Width = 130 };
            copy.Click += (s, e) =>
            {
                // The copied text joins the id, summary and details. The label changes only after
                // the copy succeeds, so a clipboard failure leaves it unchanged.
                try { Clipboard.SetText("Error id: " + id + "\r\n" + summary + "\r\n\r\n" + details); copy.Text = "COPIED ✓"; }
                catch { }
            };
            // With right-to-left flow, the first button added, CLOSE, sits at the far right.
            bar.Controls.AddRange([close, open, copy]);

            // Docked controls are laid out in reverse order of adding. Among these five, the band
            // added last sits at the very top with head and summary below it, the bar goes to the
            // bottom, and the details box added first fills what remains.
            f.Controls.Add(det);
            f.Controls.Add(bar);
            f.Controls.Add(sum);
            f.Controls.Add(head);
            f.Controls.Add(Brand.Band("Error report", "please send this to JALDATEC Electronics Private Limited", 50));
            f.ShowDialog();
        }
        catch
        {
            try { MessageBox.Show(summary + "\n\nSaved to: " + path, "BRASALIA Repair Hub", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        }
    }
}
