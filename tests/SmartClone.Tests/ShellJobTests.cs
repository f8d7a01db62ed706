using SmartClone.App;
using static SmartClone.Tests.AppHarness;
using Timer = System.Windows.Forms.Timer;

namespace SmartClone.Tests;

[Collection("server")]
public class ShellJobTests
{
    static string StateFile(string name) => Path.Combine(ServerStandIn.State, name);
    static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);
    static Page PageOf(MainForm f, string key) => Get<Dictionary<string, Page>>(f, "_pages")[key];
    static T Find<T>(Control c, string text) where T : Control
        => c is T t && t.Text == text ? t : c.Controls.Cast<Control>().Select(x => Find<T>(x, text)).FirstOrDefault(x => x != null);

    static ToolStripMenuItem Menu(MainForm f, params string[] path)
    {
        var items = Get<MenuStrip>(f, "_menu").Items;
        ToolStripMenuItem m = null;
        foreach (var p in path) { m = items.OfType<ToolStripMenuItem>().First(x => x.Text == p); items = m.DropDownItems; }
        return m;
    }

    /// <summary>Answers every modal dialog that opens with <paramref name="answer"/>, keeping what each one said.</summary>
    static Timer Answer(List<string> said, DialogResult answer)
    {
        var t = new Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible).ToArray())
            {
                said.Add(Text(d) + d.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(d));
                d.DialogResult = answer;
            }
        };
        t.Start();
        return t;
    }

    /// <summary>A signed-in session, as the sign-in sheet leaves it.</summary>
    static string SignIn()
    {
        string phone = SignInTests.NewAccount();
        var sent = Auth.SendCodeAsync(phone, "login", Countries.India, null, null).Result;
        Assert.True(Auth.VerifyCodeAsync(phone, SignInTests.CodeFor(phone), sent.ReqId, null).Result.Ok);
        Assert.True(Register.AcceptLogin(phone, out _));
        return phone;
    }

    [Fact]
    public void LogOut_FromTheHelpMenu_TellsTheServerAndCloses_ProfileButtonAsksFirst()
    {
        string phone = SignIn();
        var said = new List<string>();
        using (var f = Open())
        {
            Call(f, "ShowSection", "PROFILE", null);
            using (var t = Answer(said, DialogResult.No))
            {
                Click(Find<ToolButton>(PageOf(f, "PROFILE"), "Log out…"));
                Assert.True(Until(() => said.Count > 0));
            }
            Assert.Contains("Log out this PC?", said[0]);
            Assert.True(Auth.SignedIn);                                 // declined: still signed in

            said.Clear();
            using (var t = Answer(said, DialogResult.Yes))
            {
                Menu(f, "Help", "Log Out…").PerformClick();
                Assert.True(Until(() => !f.Visible), "the window stayed open after logging out");
            }
        }
        Assert.Contains(said, s => s.Contains("Logged out. BRASALIA Repair Hub will now close"));
        Assert.False(Auth.SignedIn);
        Assert.Equal("", Register.CurrentMobile());
        Assert.Contains("logout " + phone + " on " + Register.DeviceId(), ServerStandIn.Log);
    }

    [Fact]
    public void ToolsMenu_OnAFreeAccount_ShowsTheLockCard_WhoseButtonsLeadOn()
    {
        SetPremium(false);
        using var f = Open();
        new ProgrammerStandIn();
        Assert.True(Until(() => Get<SmartClone.Protocol.CdcProgrammer>(f, "_prog").Connected));
        Menu(f, "Tools", "Auto-Detect Chip").PerformClick();
        Pump(1000);
        Assert.Equal("IC PROGRAMMING", CurrentPage(f));
        Assert.Null(Get<object>(f, "_chip"));                         // the box was not asked behind the lock
        var ic = PageOf(f, "IC PROGRAMMING");
        Click(Find<ToolButton>(ic, "Try it in the Simulator"));
        Assert.Equal("SIMULATOR", CurrentPage(f));
        Call(f, "OpenTool", "UART");
        Click(Find<ToolButton>(PageOf(f, "UART"), "Go to Home"));
        Assert.Equal("HOME", CurrentPage(f));
    }

    [Fact]
    public void RailViewMenuAndShortcuts_Navigate_WithBreadcrumbsAndToolStrip()
    {
        using var f = Open();
        var crumb = Get<Label>(f, "_crumb");
        var strip = Get<Control>(f, "_toolStrip");
        var rail = Get<List<NavButton>>(f, "_nav");
        Click(rail.First(b => b.Key == "ADB LAB"));
        Assert.Equal(("ADB LAB", "ADB Lab", false), (CurrentPage(f), crumb.Text, strip.Visible));
        Call(f, "ShowPage", "HEX EDITOR");
        Click(rail.First(b => b.Key == "HOME"));
        Click(rail.First(b => b.Key == "SMART CLONE"));                  // back to the last tool used
        Assert.Equal(("HEX EDITOR", "Smart Clone   ›   Hex Editor", true), (CurrentPage(f), crumb.Text, strip.Visible));
        Assert.True(rail.First(b => b.Key == "SMART CLONE").Selected);
        Menu(f, "View", "UART").PerformClick();
        Assert.Equal("Smart Clone   ›   UART Terminal", crumb.Text);
        var msg = Message.Create(f.Handle, 0x100, IntPtr.Zero, IntPtr.Zero);
        Assert.True((bool)Call(f, "ProcessCmdKey", msg, Keys.Control | Keys.D3));
        Assert.Equal("FIRMWARE UPDATE", CurrentPage(f));
        Assert.True((bool)Call(f, "ProcessCmdKey", msg, Keys.Control | Keys.D0));
        Assert.Equal(("HOME", "Home"), (CurrentPage(f), crumb.Text));
    }

    [Fact]
    public void ThemeSwitch_RebuildsTheWindowOnTheSamePage_TextSizeIsKeptForNextStart()
    {
        var said = new List<string>();
        var f = Open();
        MainForm g = null;
        try
        {
            Call(f, "ShowPage", "BIN LAB");
            Menu(f, "View", "Theme", "Light (like the mobile app)").PerformClick();
            Assert.True(Theme.Light);
            Assert.True(f.IsDisposed || !f.Visible);
            g = Application.OpenForms.OfType<MainForm>().Single(x => x != f && x.Visible);
            Assert.True(Until(() => CurrentPage(g) == "BIN LAB"));
            Assert.Equal("light", new Settings().Get("theme", ""));
            Assert.True(Menu(g, "View", "Theme", "Light (like the mobile app)").Checked);

            using (var t = Answer(said, DialogResult.OK))
                Menu(g, "View", "Text size", "Larger (130%)").PerformClick();
            Assert.Contains("The new text size is used the next time", said.Single());
            Assert.Equal("130", new Settings().Get("text_scale", ""));
            Assert.Equal(new[] { "Larger (130%)" }, Menu(g, "View", "Text size").DropDownItems.OfType<ToolStripMenuItem>().Where(x => x.Checked).Select(x => x.Text));
            Assert.Equal(1.3f, (float)Call(typeof(Theme), "ReadTextScale"), 3);
        }
        finally
        {
            new Settings().Set("text_scale", "");
            if (g != null && Theme.Light) Call(g, "SwitchTheme", false);
            foreach (var x in Application.OpenForms.OfType<MainForm>().ToArray()) x.Dispose();
            f.Dispose();
        }
        Assert.False(Theme.Light);
    }

    [Fact]
    public void CheckForUpdates_FromHelpAndAtStart_FindsNoNewerVersion()
    {
        int before = Count(ServerStandIn.Log, "version.json");
        var said = new List<string>();
        using var f = Open();
        Assert.True(Until(() => Count(ServerStandIn.Log, "version.json") > before), "start-up checks never asked for the manifest");
        using (var t = Answer(said, DialogResult.OK))
        {
            Menu(f, "Help", "Check for Updates…").PerformClick();
            Assert.True(Until(() => said.Count > 0));
        }
        Assert.Contains("You have the latest version (2.2).", said[0]);
    }

    static int Count(string s, string what) => (s.Length - s.Replace(what, "").Length) / what.Length;

    [Fact]
    public void Updates_ANewerManifestWithoutTheMakersSignature_IsRefused()
    {
        string manifest = StateFile("www/your_project_id.supabase.co/storage/v1/object/public/brasalia-downloads/version.json");
        string kept = File.ReadAllText(manifest);
        File.WriteAllText(manifest, kept.Replace("\"2.2\"", "\"2.3\""));
        var said = new List<string>();
        try
        {
            using var f = Open();
            using (var t = Answer(said, DialogResult.OK))
            {
                Call(f, "CheckForUpdates", true);
                Assert.True(Until(() => said.Count > 0));
            }
            Assert.Contains("Update refused: the update file is not signed by BRASALIA", Get<RichTextBox>(f, "_log").Text);
            Assert.Contains("You have the latest version (2.2).", said[0]);
        }
        finally { File.WriteAllText(manifest, kept); }
        Assert.Null(Updater.Check("https://YOUR_PROJECT_ID.supabase.co/no-such-manifest.json", "2.1", "1"));
    }

    [Fact]
    public void Notifications_BellCountsTheUnread_AndThePageOpensOnce()
    {
        SignIn();
        var rows = Enumerable.Range(1, 3).Select(i => $"{{\"id\":{i},\"user_id\":\"{Auth.UserId}\",\"title\":\"Note {i}\",\"read_at\":null}}");
        File.WriteAllText(StateFile("notifications.json"), "[" + string.Join(",", rows) + ",{\"id\":9,\"user_id\":\"other\",\"read_at\":null}]");
        try
        {
            using var f = Open();
            var badge = Get<Label>(f, "_bellBadge");
            Assert.True(Until(() => CurrentPage(f) == "NOTIFICATIONS"), "unread notifications didn't open their page");
            Assert.True(Until(() => badge.Visible && badge.Text == "3"), "the bell never showed 3 unread");
            Call(f, "ShowPage", "HOME");
            Click(Get<ToolButton>(f, "_bellBtn"));
            Assert.Equal("NOTIFICATIONS", CurrentPage(f));
            Assert.False(badge.Visible);                               // the open list clears the badge
            Assert.Contains("WebView2 Runtime", Text(PageOf(f, "NOTIFICATIONS")));
        }
        finally { File.Delete(StateFile("notifications.json")); Auth.SignOut(); }
    }

    [Fact]
    public void Announcement_ShowsOnce_AndItsLinkOpensThePage()
    {
        File.WriteAllText(StateFile("popups.json"), "[{\"id\":\"" + Guid.NewGuid() + "\",\"title\":\"New lessons\",\"body\":\"Panel repair course\",\"link\":\"/videos/panels\"}]");
        var said = new List<string>();
        try
        {
            using (var t = Answer(said, DialogResult.Yes))
            {
                using (var f = Open())
                {
                    Assert.True(Until(() => said.Count > 0));
                    Assert.Contains("Panel repair course", said[0]);
                    Assert.True(Until(() => CurrentPage(f) == "VIDEOS"));
                }
                using (Open()) Pump(3000);
            }
            Assert.Single(said);                                        // seen once, not shown again
        }
        finally { File.Delete(StateFile("popups.json")); }
    }

    [Fact]
    public void CrashGuard_WritesTheReport_ShowsTheDialog_AndUploadsIt()
    {
        CrashGuard.Install();
        var said = new List<string>();
        using (var t = Answer(said, DialogResult.Cancel))
            Application.OnThreadException(new InvalidOperationException("bench crash " + Guid.NewGuid()));
        string report = new DirectoryInfo(CrashGuard.LogDir).GetFiles("SC-*.txt").OrderBy(x => x.LastWriteTimeUtc).Last().FullName;
        string id = Path.GetFileNameWithoutExtension(report);
        Assert.Contains("InvalidOperationException: bench crash", File.ReadAllText(report));
        Assert.Contains("Error id: " + id, said.Single());
        Assert.True(Until(() => Directory.Exists(StateFile("crash")) && Directory.GetFiles(StateFile("crash")).Any(x => File.ReadAllText(x).Contains(id))),
            "the crash board never got the report");
    }

    [Fact]
    public void ProfilePage_ShowsTheAccount_WebPagesShowTheirNotice_SimulatorTimeIsReported()
    {
        string phone = SignIn();
        using var f = Open();
        try
        {
            Call(f, "ShowSection", "PROFILE", null);
            Assert.Equal("Signed in as " + phone, Get<Label>(f, "_profAccount").Text);
            Assert.Equal(("Ravi Kumar", "Ravi TV", "Salem"), (Get<Label>(f, "_pdName").Text, Get<Label>(f, "_pdShop").Text, Get<Label>(f, "_pdCity").Text));
            Click(Find<ToolButton>(PageOf(f, "PROFILE"), "Firmware update"));
            Assert.Equal("FIRMWARE UPDATE", CurrentPage(f));
            foreach (var (key, file) in new[] { ("COMMUNITY", "community.html"), ("VIDEOS", "videos.html") })
            {
                Call(f, "ShowSection", key, null);
                Assert.Contains("needs the Microsoft Edge WebView2 Runtime", Text(PageOf(f, key)));
                Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", file)), file);
            }
            Call(f, "ShowPage", "SIMULATOR");
            Pump(1500);
            Assert.Contains(Application.OpenForms.Cast<Form>(), x => x.Owner == f && x.Visible && Text(x).Contains("WebView2 Runtime"));
            long before = File.Exists(StateFile("sim-track.jsonl")) ? new FileInfo(StateFile("sim-track.jsonl")).Length : 0;
            Call(f, "OnClosing", f, new FormClosingEventArgs(CloseReason.UserClosing, false));   // closing the window ends the session
            Assert.True(Until(() => File.Exists(StateFile("sim-track.jsonl")) && new FileInfo(StateFile("sim-track.jsonl")).Length > before));
            string last = File.ReadAllLines(StateFile("sim-track.jsonl")).Last();
            Assert.Contains("\"ended\":true", last);
            Assert.DoesNotContain("\"seconds\":0", last);
        }
        finally { Auth.SignOut(); }
    }

    [Fact]
    public void StartPage_FromTheEnvironment_OpensAfterStart()
    {
        Environment.SetEnvironmentVariable("SMARTCLONE_START_PAGE", "WEBOS STUDIO");
        try
        {
            using var f = Open();
            Assert.True(Until(() => CurrentPage(f) == "WEBOS STUDIO"));
            Assert.Equal("webOS Studio", Get<Label>(f, "_crumb").Text);
        }
        finally { Environment.SetEnvironmentVariable("SMARTCLONE_START_PAGE", null); }
    }
}
