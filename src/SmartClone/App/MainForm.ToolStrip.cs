using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace SmartClone.App
{
    /// <summary>Shell: sections of the nav rail, the Smart Clone tool strip, breadcrumbs and premium pages.</summary>
    public partial class MainForm : Form
    {
        // {page key, tool name} of the pages behind SmartClone Premium.
        static readonly string[][] PremiumPages =
        {
            new[] { "IC PROGRAMMING", "IC Programmer" },
            new[] { "UART", "UART" },
            new[] { "IR RECEIVER", "IR Receiver" },
            new[] { "FIRMWARE UPDATE", "Firmware Update" },
        };

        // The Smart Clone section's pages, in tool-strip order.
        static readonly string[] ToolKeys =
            { "SIMULATOR", "IC PROGRAMMING", "HEX EDITOR", "UART", "IR RECEIVER", "EMMC", "SD CARD", "FIRMWARE UPDATE", "USB LAB" };

        // page key → breadcrumb text
        static readonly Dictionary<string, string> Crumbs = new Dictionary<string, string>
        {
            { SecHome, "Home" }, { "SIMULATOR", "Simulator" }, { "IC PROGRAMMING", "IC Programmer" },
            { "HEX EDITOR", "Hex Editor" }, { "UART", "UART Terminal" }, { "IR RECEIVER", "IR Receiver" },
            { "EMMC", "eMMC" }, { "SD CARD", "SD Card" }, { "FIRMWARE UPDATE", "Firmware Update" },
            { "USB LAB", "USB Lab" }, { "BIN LAB", "Bin Lab" }, { "ADB LAB", "ADB Lab" },
            { "WEBOS STUDIO", "webOS Studio" }, { SecCommunity, "Chat" }, { SecVideos, "Videos" },
            { SecNotifications, "Notifications" }, { SecProfile, "Profile" },
        };

        readonly HttpClient _notifHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        string _lastTool = ToolKeys[1];

        static bool IsTool(string key) => Array.IndexOf(ToolKeys, key) >= 0;

        // A nav rail section; Smart Clone opens its last tool, or the tool named by sub (e.g. "IC_PROGRAMMING")
        // — a sub that is no tool page is a simulator mode, so the simulator opens.
        void ShowSection(string section, string sub = null)
        {
            if (section != SecClone) { ShowPage(section); return; }
            string key = sub == null ? _lastTool : sub.Replace('_', ' ');
            ShowPage(_pages.ContainsKey(key) ? key : "SIMULATOR");
        }

        Panel BuildToolStrip()
        {
            var strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false, AutoScroll = true,
                                              BackColor = Theme.Bg, Padding = new Padding(8, 6, 8, 0), Visible = false };
            foreach (string key in ToolKeys)
            {
                string k = key;
                ToolButton b = MakeButton(Crumbs[k], "ghost", 0);
                b.Tag = k;
                b.Click += (s, e) => ShowPage(k);
                _toolTabs.Add(b);
                strip.Controls.Add(b);
            }
            _devLbl.TextChanged += (s, e) => HubOnPageChanged(PageKey(_tabs.SelectedTab));
            return strip;
        }

        // After every page change (and device change): rail and strip highlights, Home and Profile details.
        void HubOnPageChanged(string key)
        {
            bool tool = IsTool(key);
            if (tool) _lastTool = key;
            foreach (NavButton b in _nav) b.Selected = b.Key == (tool ? SecClone : key);
            foreach (ToolButton t in _toolTabs) t.Kind = (string)t.Tag == key ? "accent" : "ghost";
            _toolStrip.Visible = tool && !_webFull;
            string dev = _devLbl.Text.Length > 0 ? "Smart Clone tool connected  •  " + _devLbl.Text
                                                 : "Smart Clone tool not connected - plug it in and it connects by itself.";
            if (_homeDev != null) _homeDev.Text = dev;
            if (key == SecProfile && _profAccount != null)
            {
                _profAccount.Text = Auth.SignedIn ? "Signed in as " + Auth.Phone : "Not signed in";
                _profDevice.Text = dev;
                FillProfileDetails();
            }
        }
    }
}
