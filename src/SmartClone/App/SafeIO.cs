using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SmartClone.App;

/// <summary>Windows error boxes a child tool can leave behind (e.g. "STM32_Programmer_CLI.exe - System Error",
/// "No Disk") block it until someone clicks OK; these helpers close them.</summary>
public static class SafeIO
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    const uint WM_CLOSE = 0x0010;
    static readonly string[] Titles = { "System Error", "STM32_Programmer_CLI", "No Disk", "Application Error" };

    /// <summary>Closes one such dialog; true if one was found (call again for the next).</summary>
    public static bool DismissBlockingDialog()
    {
        var sb = new StringBuilder(256);
        for (IntPtr h = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "#32770", null); h != IntPtr.Zero; h = FindWindowEx(IntPtr.Zero, h, "#32770", null))
        {
            sb.Length = 0;
            GetWindowText(h, sb, sb.Capacity);
            foreach (var t in Titles)
                if (sb.ToString().IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) { PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); return true; }
        }
        return false;
    }
}
