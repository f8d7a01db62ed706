using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SmartClone.App;
using SmartClone.Security;

namespace SmartClone.Tests;

[Collection("server")]
public class SignInTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly Random Rnd = new();
    static string RegisterFile => Path.Combine(Settings.Dir, "register.json");

    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
    static string Step(LoginForm f) => F<object>(f, "_step").ToString();
    static void Go(LoginForm f) => f.GetType().GetMethod("Go", Any).Invoke(f, null);
    static void Click(Control c) => typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty });
    static void Type(LoginForm f, string field, string text) => F<LoginForm.Field>(f, field).Input.Text = text;

    /// <summary>Run the UI's message loop until the condition holds.</summary>
    static void Pump(Func<bool> until)
    {
        for (var end = DateTime.Now.AddSeconds(30); !until(); Thread.Sleep(20))
        {
            Application.DoEvents();
            Assert.True(DateTime.Now < end, "timed out");
        }
    }

    /// <summary>The code the sign-in stand-in logged for this number.</summary>
    internal static string CodeFor(string phone)
        => Regex.Matches(ServerStandIn.Log, "code for " + Regex.Escape(phone) + @" \(req \w+\): (\d{6})").Cast<Match>().Last().Groups[1].Value;

    static string NewNumber() => "9" + Rnd.Next(100000000, 999999999);

    /// <summary>An account made through the sign-in service, then signed out again.</summary>
    internal static string NewAccount()
    {
        string phone = NewNumber();
        var sent = Auth.SendCodeAsync(phone, "signup", Countries.India, null, "Ravi Kumar").Result;
        var p = new Auth.SignupProfile { Name = "Ravi Kumar", Age = 34, ShopName = "Ravi TV", Street = "MG Road", City = "Salem", Pincode = "636001", SkillLevel = "basic", LegalAcceptedUtc = DateTime.UtcNow };
        Assert.True(Auth.VerifyCodeAsync(phone, CodeFor(phone), sent.ReqId, p).Result.Ok);
        Auth.SignOut();
        return phone;
    }

    /// <summary>Open the sign-in sheet on the phone step and sign in with the number and the logged code.</summary>
    static LoginForm SignInOnSheet(string phone)
    {
        var f = new LoginForm("", null, false);
        f.Show();
        Type(f, "_phoneBox", phone);
        Go(f);
        Pump(() => Step(f) == "Code");
        Type(f, "_codeBox", CodeFor(phone));              // six digits verify by themselves
        Pump(() => f.DialogResult == DialogResult.OK || Step(f) == "Blocked");
        return f;
    }

    /// <summary>Run a call that shows the sign-in sheet modally (as EnsureRegistered does), driving the sheet from another thread.</summary>
    static bool WithSheet(Func<bool> open, Action<LoginForm, Func<Func<object>, object>> script)
    {
        Exception err = null;
        var driver = new Thread(() =>
        {
            LoginForm f = null;
            try
            {
                for (int i = 0; i < 1500 && (f = Application.OpenForms.OfType<LoginForm>().FirstOrDefault(x => x.Visible)) == null; i++) Thread.Sleep(20);
                script(f, a => f.Invoke(a));
            }
            catch (Exception e) { err = e; f?.BeginInvoke(new Action(f.Close)); }
        });
        driver.Start();
        bool r = open();
        driver.Join();
        if (err != null) throw err;
        return r;
    }

    [Fact]
    public void SignIn_WithTheLoggedCode_OpensInFreeMode()
    {
        string phone = NewAccount();
        bool ok = WithSheet(Register.EnsureRegistered, (f, ui) =>
        {
            ui(() => { Type(f, "_phoneBox", phone); Go(f); return null; });
            while ((string)ui(() => Step(f)) != "Code") Thread.Sleep(20);
            ui(() => { Type(f, "_codeBox", CodeFor(phone)); return null; });
        });
        Assert.True(ok);
        Assert.False(Register.IsPremium);
        Assert.Equal("not_premium", Register.LastReason);
        Assert.Equal(phone, Register.CurrentMobile());
        Assert.True(Auth.SignedIn);
        Assert.Equal("Ravi Kumar", Auth.Name);
    }

    [Fact]
    public void CreateAccount_DetailsThenSkillThenCode_SignsIn()
    {
        string phone = NewNumber();
        using var f = new LoginForm("", null, false);
        f.Show();
        Click(F<Label>(f, "_create"));
        Assert.Equal("Details", Step(f));
        foreach (var (field, text) in new[] { ("_suName", "Meena S"), ("_suPhone", phone), ("_suAge", "17"), ("_suShop", "Meena Electronics"),
                                              ("_suStreet", "Anna Nagar"), ("_suCity", "Chennai"), ("_suPin", "600040") })
            Type(f, field, text);
        Go(f);
        Assert.Equal("Enter your age (18 to 100).", F<Label>(f, "_suMsg1").Text);
        Type(f, "_suAge", "41");
        Go(f);
        Assert.Equal("Skill", Step(f));
        Click(F<Array>(f, "_suSkills").GetValue(2) as Control);
        Go(f);
        Assert.StartsWith("Please accept", F<Label>(f, "_suMsg2").Text);
        F<CheckBox>(f, "_suLegal").Checked = true;
        Go(f);
        Pump(() => Step(f) == "Code");
        Type(f, "_codeBox", CodeFor(phone));
        Pump(() => f.DialogResult == DialogResult.OK);
        Assert.Equal("Meena Electronics", Auth.Profile.ShopName);
        Assert.Equal("Advanced", Auth.SkillLabel(Auth.Profile.SkillLevel));
        Assert.Equal(41, Auth.Profile.Age);
    }

    [Fact]
    public void Refusal_OtherThanNotPremium_ShowsTheBlockedScreen()
    {
        string phone = NewAccount();
        File.Delete(RegisterFile);
        ServerStandIn.Control("pc-login-reason", "device_conflict");
        try
        {
            using var f = SignInOnSheet(phone);
            Assert.Equal("Blocked", Step(f));
            Assert.Equal("Signed in on another PC", F<Label>(f, "_title").Text);
            Assert.StartsWith("This number is already logged in on another PC.", F<Label>(f, "_msg").Text);
            Assert.False(File.Exists(RegisterFile));
        }
        finally { ServerStandIn.Control("pc-login-reason", null); }
    }

    [Fact]
    public void ServerUnreachable_SheetSaysCouldntReach()
    {
        using (SignInOnSheet(NewAccount())) { }           // leaves a saved session to restore
        ServerStandIn.Control("offline", "auth.brasalia.example");
        string said = null;
        try
        {
            bool ok = WithSheet(Register.EnsureRegistered, (f, ui) =>
            {
                said = (string)ui(() => F<Label>(f, "_msg").Text);
                ui(() => { f.Close(); return null; });
            });
            Assert.False(ok);
        }
        finally { ServerStandIn.Control("offline", null); }
        Assert.Equal("Couldn't reach the BRASALIA server. Check the internet connection, then sign in again.", said);
    }

    [Fact]
    public void Logout_TellsTheServerAndClearsTheSession()
    {
        string phone = NewAccount();
        using (SignInOnSheet(phone)) { }
        Assert.True(File.Exists(RegisterFile));
        Assert.True(Register.Logout(out string error), error);
        Assert.False(File.Exists(RegisterFile));
        Assert.False(Auth.SignedIn);
        Assert.Contains("logout " + phone + " on " + Register.DeviceId(), ServerStandIn.Log);
        Assert.False(Auth.RestoreAsync().Result.Ok);
    }

    [Fact]
    public void ToolLicence_IsRefused_AndActivationShowsTheReason()
    {
        var sec = new SecurityManager(true, "2.2", "https://api.brasalia.example/license", AppInfo.LicensePubKeys) { MinSecurityVersion = 1 };
        Assert.False(sec.Establish("sc-00af31", "1.4", "SmartClone"));
        Assert.False(sec.Allows("uart"));
        Assert.Equal("tool SC-00AF31 is not activated — send its serial number to JALDATEC", sec.Reason);
        using var win = new ActivationWindow(sec, "sc-00af31", "1.4", "SmartClone");
        Assert.Equal(sec.Reason, F<Label>(win, "_status").Text);
    }

    [Fact]
    public void Splash_ClosesByItself()
    {
        var t0 = DateTime.Now;
        SplashForm.Run();
        Assert.InRange((DateTime.Now - t0).TotalSeconds, 1, 10);
        Assert.Empty(Application.OpenForms.OfType<SplashForm>());
    }

    [Fact]
    public void NumbersOutsideIndia_FollowTheirCountry()
    {
        var nepal = Countries.All.First(c => c.Iso == "NP");
        Assert.True(Countries.IsValidPhoneFor(nepal, "98 1234 5678"));
        Assert.False(Countries.IsValidPhoneFor(nepal, "981234567"));
        Assert.Equal("+9779812345678", Countries.PhoneForCountry(nepal, "09812345678"));
        var p = new Auth.SignupProfile { Name = "Bikash", Age = 30, CountryIso = "NP", ShopName = "B TV", Street = "Ring Rd", City = "Pokhara", Pincode = "" };
        Assert.Equal("Enter your 6-digit PIN code.", p.DetailsProblem());
    }
}
