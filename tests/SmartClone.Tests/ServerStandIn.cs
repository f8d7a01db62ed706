using System.Diagnostics;
using System.IO;
using SmartClone.App;

namespace SmartClone.Tests;

/// <summary>Starts the HTTPS server stand-in (stubs/server/start) once, and points Settings.Dir at a fresh folder.</summary>
public sealed class ServerStandIn
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    public static string State => Path.Combine(Repo, "stubs", "run", "server");

    public ServerStandIn()
    {
        using var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Repo, "stubs", "server", "start")) { UseShellExecute = false });
        p.WaitForExit(120000);
        Assert.Equal(0, p.ExitCode);
        typeof(Settings).GetField(nameof(Settings.Dir)).SetValue(null, Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smartclone-" + Guid.NewGuid().ToString("N"))).FullName);
    }

    static string FindRepo(string dir)
        => File.Exists(Path.Combine(dir, "stubs", "server", "start")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>A file the stand-in reads as its control (e.g. pc-login-reason, offline); null removes it.</summary>
    public static void Control(string name, string text)
    {
        string f = Path.Combine(State, name);
        if (text == null) File.Delete(f); else File.WriteAllText(f, text);
    }

    public static string Log => File.ReadAllText(Path.Combine(State, "server.log"));
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerStandIn> { }
