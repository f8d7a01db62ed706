using System.Reflection;
using SmartClone.App;

namespace SmartClone.Tests;

/// <summary>Builds the main window the way Program.Main does after the sign-in gate, and drives it:
/// pumps its messages, reads and calls its private members.</summary>
public static class AppHarness
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static MainForm Open(params string[] args)
    {
        // the program's "sounds" setting, off: Mono's SoundPlayer never returns without a sound card (each sound
        // keeps a pool thread spinning until the connect tasks starve)
        Sounds.Enabled = false;
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));   // Mono's file dialogs hang without it
        var f = new MainForm(args);
        // A test disposes the window without closing it: stop its timers (port scan, animations) and let go of the
        // box, as closing the program does; otherwise every window a run builds keeps ticking.
        f.Disposed += (_, _) =>
        {
            foreach (var t in typeof(MainForm).GetFields(Any).Where(x => x.FieldType == typeof(System.Windows.Forms.Timer)))
                (t.GetValue(f) as System.Windows.Forms.Timer)?.Stop();
            try { Get<SmartClone.Protocol.CdcProgrammer>(f, "_prog").Disconnect(); } catch { }
        };
        f.Show();
        Pump(300);
        return f;
    }

    public static void Pump(int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < end);
    }

    /// <summary>Pumps until <paramref name="done"/> holds, at most <paramref name="ms"/>.</summary>
    public static bool Until(Func<bool> done, int ms = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents(); Thread.Sleep(5);
        }
        return true;
    }

    public static T Get<T>(object o, string name)
    {
        var t = o as Type ?? o.GetType();
        for (; t != null; t = t.BaseType)
        {
            if (t.GetField(name, Any | BindingFlags.DeclaredOnly) is { } f) return (T)f.GetValue(o is Type ? null : o);
            if (t.GetProperty(name, Any | BindingFlags.DeclaredOnly) is { } p) return (T)p.GetValue(o is Type ? null : o);
        }
        throw new MissingMemberException(name);
    }

    public static object Call(object o, string name, params object[] args)
    {
        var t = o as Type ?? o.GetType();
        var m = t.GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        try { return m.Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>Only a test's own call may set premium (the licence server always refuses).</summary>
    public static void SetPremium(bool on) => typeof(Register).GetProperty(nameof(Register.IsPremium)).SetValue(null, on);

    public static string CurrentPage(MainForm f) => (string)Call(f, "PageKey", Get<Page>(Get<object>(f, "_tabs"), "SelectedTab"));

    /// <summary>Whether a window's client area holds every button it shows (in a scrolling list, those scrolled into view).</summary>
    public static bool ButtonsFit(Form w) => Buttons(w).All(b => w.ClientRectangle.Contains(w.RectangleToClient(b.RectangleToScreen(b.ClientRectangle)))
        || b.Parent is ScrollableControl { AutoScroll: true } p && !p.ClientRectangle.IntersectsWith(p.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))));
    static IEnumerable<Button> Buttons(Control c) => c.Controls.Cast<Control>().SelectMany(x => x is Button { Visible: true } b ? Buttons(x).Prepend(b) : Buttons(x));

    /// <summary>All text shown under a control, depth first.</summary>
    public static string Text(Control c) => c.Text + "\n" + string.Concat(c.Controls.Cast<Control>().Select(Text));
}
