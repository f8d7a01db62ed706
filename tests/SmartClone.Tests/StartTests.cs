using SmartClone.App;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

[Collection("server")]
public class StartTests
{
    [Fact]
    public void SignedInUserOpensOnHomeInFreeModeWithTheShellAndTheBoxConnected()
    {
        // NewAccount signs out again; sign in once more so a session is saved, as after the sheet.
        string phone = SignInTests.NewAccount();
        var sent = Auth.SendCodeAsync(phone, "login", Countries.India, null, null).Result;
        Assert.True(Auth.VerifyCodeAsync(phone, SignInTests.CodeFor(phone), sent.ReqId, null).Result.Ok);

        Assert.True(Register.EnsureRegistered());               // the saved session passes the gate silently
        Assert.False(Register.IsPremium);
        using var f = Open();
        Assert.Equal("HOME", CurrentPage(f));
        Assert.True(Get<Control>(f, "_rail").Visible);
        Assert.Contains(Get<MenuStrip>(f, "_menu").Items.Cast<ToolStripItem>(), i => i.Text == "View");
        Assert.NotEmpty(Get<List<ToolButton>>(f, "_toolTabs"));
        new ProgrammerStandIn();
        Assert.True(Until(() => Get<Label>(f, "_devLbl").Text.Contains("S/N SC")), "the header never showed the programmer stand-in");
        Assert.Contains(Get<SmartClone.Protocol.CdcProgrammer>(f, "_prog").DevSerial, File.ReadAllText(Path.Combine(ProgrammerStandIn.State, "device.json")));
    }

    [Fact]
    public void EveryPageOpensAndPremiumPagesAreLockedUntilPremium()
    {
        SetPremium(false);
        using (var f = Open())
        {
            foreach (var key in Get<Dictionary<string, Page>>(f, "_pages").Keys.ToList())
            {
                Call(f, "ShowPage", key);
                Pump(30);
                Assert.Equal(key, CurrentPage(f));
            }
            foreach (var p in Get<string[][]>(typeof(MainForm), "PremiumPages"))
                Assert.Contains("is a SmartClone Premium tool", Text(Get<Dictionary<string, Page>>(f, "_pages")[p[0]]));
            Assert.False((bool)Call(f, "OpenTool", "UART"));
        }
        SetPremium(true);
        try
        {
            using var f = Open();
            Assert.DoesNotContain("is a SmartClone Premium tool", Text(Get<Dictionary<string, Page>>(f, "_pages")["UART"]));
            Assert.True((bool)Call(f, "OpenTool", "UART"));
        }
        finally { SetPremium(false); }
    }

    [Fact]
    public void FilesOnTheCommandLineOpenInTheHexEditor()
    {
        string a = Path.GetTempFileName();
        File.WriteAllBytes(a, new byte[] { 0xDE, 0xAD, 0xBE, 0xEF });
        using var f = Open(a);
        Assert.True(Until(() => CurrentPage(f) == "HEX EDITOR"));
        var doc = Get<SmartClone.Hex.HexDoc>(f, "HxDoc");
        Assert.Equal(a, doc.FilePath);
        Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, doc.ToArray());
    }
}
